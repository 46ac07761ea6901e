using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Settings for a new content approval workflow.
/// </summary>
public class CreateWorkflowRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int RequiredApprovals { get; set; } = 1;
    public bool RequireAllApprovers { get; set; }
    public List<Guid>? ApproverUserIds { get; set; }
    public List<string>? ApproverRoles { get; set; }
    public int? ApprovalTimeoutHours { get; set; }
    public DppApprovalTimeoutAction TimeoutAction { get; set; }
    public bool AutoApproveForRoles { get; set; }
    public List<string>? AutoApproveRoles { get; set; }
    public List<DppPlatform>? AppliesTo { get; set; }
}

/// <summary>
/// Changes to an approval workflow; null members keep the stored value.
/// </summary>
public class UpdateWorkflowRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? RequiredApprovals { get; set; }
    public bool? RequireAllApprovers { get; set; }
    public List<Guid>? ApproverUserIds { get; set; }
    public List<string>? ApproverRoles { get; set; }
    public int? ApprovalTimeoutHours { get; set; }
    public DppApprovalTimeoutAction? TimeoutAction { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>
/// Counts of an organisation's approval queue as seen by one user.
/// </summary>
public class ApprovalQueueSummary
{
    public int TotalPending { get; set; }
    public int AwaitingMyApproval { get; set; }
    public int MySubmissions { get; set; }
    public int ExpiringSoon { get; set; }
    public int RejectedToday { get; set; }
    public int ApprovedToday { get; set; }
}
