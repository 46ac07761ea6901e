using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Approval workflow service for multi-step content approval
/// </summary>
public interface IDppApprovalService
{
    // ============================================================================
    // WORKFLOW MANAGEMENT
    // ============================================================================

    /// <summary>Get all approval workflows for an organization</summary>
    Task<List<DppApprovalWorkflow>> GetWorkflowsAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>Get a specific workflow</summary>
    Task<DppApprovalWorkflow?> GetWorkflowAsync(Guid workflowId, CancellationToken ct = default);

    /// <summary>Get the default workflow for an organization</summary>
    Task<DppApprovalWorkflow?> GetDefaultWorkflowAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>Create a new approval workflow</summary>
    Task<DppApprovalWorkflow> CreateWorkflowAsync(Guid organizationId, CreateWorkflowRequest request, CancellationToken ct = default);

    /// <summary>Update an approval workflow</summary>
    Task<DppApprovalWorkflow> UpdateWorkflowAsync(Guid workflowId, UpdateWorkflowRequest request, CancellationToken ct = default);

    /// <summary>Delete an approval workflow</summary>
    Task DeleteWorkflowAsync(Guid workflowId, CancellationToken ct = default);

    /// <summary>Set a workflow as the organization default</summary>
    Task SetDefaultWorkflowAsync(Guid organizationId, Guid workflowId, CancellationToken ct = default);

    // ============================================================================
    // APPROVAL REQUESTS
    // ============================================================================

    /// <summary>Submit content for approval</summary>
    Task<DppApprovalRequest> SubmitForApprovalAsync(
        Guid socialPostId,
        Guid submittedByUserId,
        Guid? workflowId = null,
        CancellationToken ct = default);

    /// <summary>Get an approval request by ID</summary>
    Task<DppApprovalRequest?> GetApprovalRequestAsync(Guid requestId, CancellationToken ct = default);

    /// <summary>Get approval request for a post</summary>
    Task<DppApprovalRequest?> GetApprovalRequestForPostAsync(Guid socialPostId, CancellationToken ct = default);

    /// <summary>Get pending approvals for a user to review</summary>
    Task<List<DppApprovalRequest>> GetPendingApprovalsAsync(
        Guid organizationId,
        Guid? userId = null,
        CancellationToken ct = default);

    /// <summary>Get pending approvals count for a user</summary>
    Task<ApprovalQueueSummary> GetApprovalQueueSummaryAsync(
        Guid organizationId,
        Guid userId,
        CancellationToken ct = default);

    // ============================================================================
    // REVIEW ACTIONS
    // ============================================================================

    /// <summary>Approve the current step</summary>
    Task<DppApprovalRequest> ApproveAsync(
        Guid requestId,
        Guid userId,
        string? comment = null,
        CancellationToken ct = default);

    /// <summary>Reject the request</summary>
    Task<DppApprovalRequest> RejectAsync(
        Guid requestId,
        Guid userId,
        string? reason = null,
        CancellationToken ct = default);

    /// <summary>Request changes without rejecting</summary>
    Task<DppApprovalRequest> RequestChangesAsync(
        Guid requestId,
        Guid userId,
        string feedback,
        CancellationToken ct = default);

    /// <summary>Cancel an approval request</summary>
    Task<DppApprovalRequest> CancelAsync(
        Guid requestId,
        Guid userId,
        string? reason = null,
        CancellationToken ct = default);

    /// <summary>Resubmit after changes requested</summary>
    Task<DppApprovalRequest> ResubmitAsync(
        Guid requestId,
        string? notes = null,
        CancellationToken ct = default);

    // ============================================================================
    // UTILITIES
    // ============================================================================

    /// <summary>Check if user can approve a request</summary>
    Task<bool> CanUserApproveAsync(Guid userId, Guid requestId, CancellationToken ct = default);

    /// <summary>Check if content requires approval for user</summary>
    Task<bool> RequiresApprovalAsync(
        Guid organizationId,
        Guid userId,
        DppPlatform? platform = null,
        CancellationToken ct = default);

    /// <summary>Process expired approval requests</summary>
    Task ProcessExpiredApprovalsAsync(CancellationToken ct = default);
}
