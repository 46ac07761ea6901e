/*
 * Runs a post approval process on top of the tenant database context: it manages per-organization
 * approval workflows, creates approval requests for social posts, records approver decisions and
 * handles requests that have timed out. Every state change keeps the request and its social post
 * in step, mutating both tracked entities and saving them together with one SaveChangesAsync call.
 * A workflow, when present, supplies the required approval count, timeout, approver lists and
 * auto-approve roles; requests without one fall back to one required approval and no timeout. The
 * identity user manager is consulted only for role checks.
 */
using NorraTia.Application.DTOs.Dpp;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Business;

public class DppApprovalService : IDppApprovalService
{
    private readonly TenantDbContext _context;
    /// <summary>
    /// Used only to resolve a user and read their role names when a workflow restricts approvers by
    /// role or grants auto-approval by role.
    /// </summary>
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<DppApprovalService> _logger;

    public DppApprovalService(
        TenantDbContext context,
        UserManager<ApplicationUser> userManager,
        ILogger<DppApprovalService> logger)
    {
        _context = context;
        _userManager = userManager;
        _logger = logger;
    }

    #region Workflow Management

    /// <summary>
    /// Default workflows sort first because true orders after false, so descending puts them at the
    /// top; the rest follow alphabetically by name.
    /// </summary>
    public async Task<List<DppApprovalWorkflow>> GetWorkflowsAsync(Guid organizationId, CancellationToken ct = default)
    {
        return await _context.DppApprovalWorkflows
            .Where(w => w.OrganizationId == organizationId)
            .OrderByDescending(w => w.IsDefault)
            .ThenBy(w => w.Name)
            .ToListAsync(ct);
    }

    public async Task<DppApprovalWorkflow?> GetWorkflowAsync(Guid workflowId, CancellationToken ct = default)
    {
        // FindAsync looks up by primary key and can return an entity the context is already
        // tracking without a database round trip; it does not scope by organization.
        return await _context.DppApprovalWorkflows.FindAsync(new object[] { workflowId }, ct);
    }

    public async Task<DppApprovalWorkflow?> GetDefaultWorkflowAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Only a workflow that is both default and active counts, so a deactivated default yields
        // null and callers fall back to their no-workflow behaviour.
        return await _context.DppApprovalWorkflows
            .Where(w => w.OrganizationId == organizationId && w.IsDefault && w.IsActive)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<DppApprovalWorkflow> CreateWorkflowAsync(Guid organizationId, CreateWorkflowRequest request, CancellationToken ct = default)
    {
        // Optional settings are applied one at a time after creation, and each step only runs when
        // the request actually supplies that setting.
        var workflow = DppApprovalWorkflow.Create(organizationId, request.Name, request.RequiredApprovals);

        if (!string.IsNullOrEmpty(request.Description))
            workflow.Update(null, request.Description, null, null);

        if (request.RequireAllApprovers)
            workflow.Update(null, null, null, true);

        // Lists are stored as comma-joined strings, for example roles Admin and Editor become
        // "Admin,Editor"; a missing list is passed as null rather than an empty string.
        if (request.ApproverUserIds?.Any() == true || request.ApproverRoles?.Any() == true)
        {
            workflow.SetApprovers(
                request.ApproverUserIds != null ? string.Join(",", request.ApproverUserIds) : null,
                request.ApproverRoles != null ? string.Join(",", request.ApproverRoles) : null);
        }

        if (request.ApprovalTimeoutHours.HasValue)
            workflow.SetTimeout(request.ApprovalTimeoutHours, request.TimeoutAction);

        // Auto-approval is stored only when the flag is set and at least one role is given; a flag
        // with no roles leaves the workflow's auto-approve settings untouched.
        if (request.AutoApproveForRoles && request.AutoApproveRoles?.Any() == true)
            workflow.SetAutoApprove(true, string.Join(",", request.AutoApproveRoles));

        if (request.AppliesTo?.Any() == true)
        {
            // Platforms are combined as a bit mask by OR-ing their enum values, so platforms with
            // values 1 and 4 give 5.
            var platforms = request.AppliesTo.Aggregate(0, (acc, p) => acc | (int)p);
            workflow.SetPlatforms(platforms);
        }

        _context.DppApprovalWorkflows.Add(workflow);
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Created approval workflow {WorkflowId} for org {OrgId}",
            workflow.Id, organizationId);

        return workflow;
    }

    public async Task<DppApprovalWorkflow> UpdateWorkflowAsync(Guid workflowId, UpdateWorkflowRequest request, CancellationToken ct = default)
    {
        var workflow = await _context.DppApprovalWorkflows.FindAsync(new object[] { workflowId }, ct)
            ?? throw new InvalidOperationException($"Workflow {workflowId} not found");

        workflow.Update(request.Name, request.Description, request.RequiredApprovals, request.RequireAllApprovers);

        // When only one of the two lists is supplied, the other keeps its current stored string,
        // so updating user ids alone does not clear the roles.
        if (request.ApproverUserIds != null || request.ApproverRoles != null)
        {
            workflow.SetApprovers(
                request.ApproverUserIds != null ? string.Join(",", request.ApproverUserIds) : workflow.ApproverUserIds,
                request.ApproverRoles != null ? string.Join(",", request.ApproverRoles) : workflow.ApproverRoles);
        }

        // Same partial-update rule as the approvers: whichever of hours or action is missing is
        // taken from the workflow's current values.
        if (request.ApprovalTimeoutHours.HasValue || request.TimeoutAction.HasValue)
        {
            workflow.SetTimeout(
                request.ApprovalTimeoutHours ?? workflow.ApprovalTimeoutHours,
                request.TimeoutAction ?? workflow.TimeoutAction);
        }

        // IsActive is three-state: null leaves activation unchanged, true activates and false
        // deactivates.
        if (request.IsActive.HasValue)
        {
            if (request.IsActive.Value)
                workflow.Activate();
            else
                workflow.Deactivate();
        }

        await _context.SaveChangesAsync(ct);
        return workflow;
    }

    /// <summary>
    /// Deletion is soft: the row stays, is deactivated and stamped with a UTC deletion time. An
    /// unknown id is silently ignored.
    /// </summary>
    public async Task DeleteWorkflowAsync(Guid workflowId, CancellationToken ct = default)
    {
        var workflow = await _context.DppApprovalWorkflows.FindAsync(new object[] { workflowId }, ct);
        if (workflow != null)
        {
            workflow.Deactivate();
            workflow.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);
        }
    }

    public async Task SetDefaultWorkflowAsync(Guid organizationId, Guid workflowId, CancellationToken ct = default)
    {
        // Loads every workflow of the organization so that exactly the matching one is flagged
        // default; if the id is not among them, all end up non-default.
        var workflows = await _context.DppApprovalWorkflows
            .Where(w => w.OrganizationId == organizationId)
            .ToListAsync(ct);

        foreach (var workflow in workflows)
        {
            if (workflow.Id == workflowId)
                workflow.SetAsDefault();
            else
                workflow.ClearDefault();
        }

        await _context.SaveChangesAsync(ct);
    }

    #endregion

    #region Approval Requests

    public async Task<DppApprovalRequest> SubmitForApprovalAsync(
        Guid socialPostId,
        Guid submittedByUserId,
        Guid? workflowId = null,
        CancellationToken ct = default)
    {
        var post = await _context.DppSocialPosts.FindAsync(new object[] { socialPostId }, ct)
            ?? throw new InvalidOperationException($"Post {socialPostId} not found");

        // An explicit workflow id is looked up without checking its organization or active state;
        // if it is not found, workflow stays null and the fallbacks below apply.
        DppApprovalWorkflow? workflow;
        if (workflowId.HasValue)
        {
            workflow = await GetWorkflowAsync(workflowId.Value, ct);
        }
        else
        {
            workflow = await GetDefaultWorkflowAsync(post.OrganizationId, ct);
        }

        // Without a workflow the request needs a single approval and gets no timeout.
        var requiredApprovals = workflow?.RequiredApprovals ?? 1;
        var timeoutHours = workflow?.ApprovalTimeoutHours;

        // At most one pending request per post is intended here: an existing pending request is
        // returned unchanged, even if a different workflow was asked for.
        var existingRequest = await _context.DppApprovalRequests
            .Where(r => r.SocialPostId == socialPostId && r.Status == DppApprovalStatus.Pending)
            .FirstOrDefaultAsync(ct);

        if (existingRequest != null)
        {
            _logger.LogWarning(
                "Post {PostId} already has pending approval request {RequestId}",
                socialPostId, existingRequest.Id);
            return existingRequest;
        }

        var request = DppApprovalRequest.Create(
            post.OrganizationId,
            socialPostId,
            submittedByUserId,
            workflow?.Id,
            requiredApprovals,
            timeoutHours);

        // Adding the request and marking the post pending share one save, so both are stored
        // together.
        _context.DppApprovalRequests.Add(request);
        post.MarkPendingApproval();
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Submitted post {PostId} for approval, request {RequestId}",
            socialPostId, request.Id);

        return request;
    }

    public async Task<DppApprovalRequest?> GetApprovalRequestAsync(Guid requestId, CancellationToken ct = default)
    {
        return await _context.DppApprovalRequests
            .Include(r => r.Actions)
            .Include(r => r.SocialPost)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct);
    }

    /// <summary>
    /// Returns the newest request for the post by submission time, whatever its status.
    /// </summary>
    public async Task<DppApprovalRequest?> GetApprovalRequestForPostAsync(Guid socialPostId, CancellationToken ct = default)
    {
        return await _context.DppApprovalRequests
            .Include(r => r.Actions)
            .Where(r => r.SocialPostId == socialPostId)
            .OrderByDescending(r => r.SubmittedAt)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<List<DppApprovalRequest>> GetPendingApprovalsAsync(Guid organizationId, Guid? userId = null, CancellationToken ct = default)
    {
        var query = _context.DppApprovalRequests
            .Include(r => r.SocialPost)
            .Include(r => r.Actions)
            .Where(r => r.OrganizationId == organizationId && r.Status == DppApprovalStatus.Pending);

        if (userId.HasValue)
        {
            // A user's own approve or reject action removes a request from their list; other
            // action types, such as requesting changes, leave it visible.
            query = query.Where(r => !r.Actions.Any(a =>
                a.UserId == userId.Value &&
                (a.ActionType == DppApprovalActionType.Approved || a.ActionType == DppApprovalActionType.Rejected)));
        }

        // Requests with no expiry sort last by treating them as DateTime.MaxValue; among equal
        // expiries the newest submission comes first.
        return await query
            .OrderBy(r => r.ExpiresAt ?? DateTime.MaxValue)
            .ThenByDescending(r => r.SubmittedAt)
            .ToListAsync(ct);
    }

    public async Task<ApprovalQueueSummary> GetApprovalQueueSummaryAsync(Guid organizationId, Guid userId, CancellationToken ct = default)
    {
        // Both reference times use UTC, so approvals and rejections count as "today" by the UTC
        // calendar date.
        var today = DateTime.UtcNow.Date;
        var expiringSoonThreshold = DateTime.UtcNow.AddHours(24);

        // All of the organization's requests are loaded with their actions and counted in memory.
        var allRequests = await _context.DppApprovalRequests
            .Include(r => r.Actions)
            .Where(r => r.OrganizationId == organizationId)
            .ToListAsync(ct);

        var pending = allRequests.Where(r => r.Status == DppApprovalStatus.Pending).ToList();

        return new ApprovalQueueSummary
        {
            TotalPending = pending.Count,
            AwaitingMyApproval = pending.Count(r => !r.HasUserActioned(userId)),
            MySubmissions = allRequests.Count(r => r.SubmittedByUserId == userId),
            ExpiringSoon = pending.Count(r => r.ExpiresAt.HasValue && r.ExpiresAt.Value <= expiringSoonThreshold),
            RejectedToday = allRequests.Count(r => r.Status == DppApprovalStatus.Rejected && r.RejectedAt?.Date == today),
            ApprovedToday = allRequests.Count(r => r.Status == DppApprovalStatus.Approved && r.ApprovedAt?.Date == today)
        };
    }

    public async Task<DppApprovalRequest> ApproveAsync(Guid requestId, Guid userId, string? comment = null, CancellationToken ct = default)
    {
        var request = await _context.DppApprovalRequests
            .Include(r => r.Actions)
            .Include(r => r.SocialPost)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            ?? throw new InvalidOperationException($"Approval request {requestId} not found");

        if (!request.IsPending)
            throw new InvalidOperationException($"Request {requestId} is not pending approval");

        // Each user may act once per request; a second approval from the same user is refused
        // rather than counted again.
        if (request.HasUserActioned(userId))
            throw new InvalidOperationException("User has already actioned this request");

        request.Approve(userId, comment);

        // The post becomes approved only once the request reports itself approved after this
        // action; with several required approvals, earlier approvals leave the post pending.
        if (request.IsApproved && request.SocialPost != null)
        {
            request.SocialPost.MarkApproved();
            _logger.LogInformation("Post {PostId} approved and ready for publishing", request.SocialPostId);
        }

        await _context.SaveChangesAsync(ct);

        _logger.LogInformation("User {UserId} approved request {RequestId}", userId, requestId);
        return request;
    }

    public async Task<DppApprovalRequest> RejectAsync(Guid requestId, Guid userId, string? reason = null, CancellationToken ct = default)
    {
        var request = await _context.DppApprovalRequests
            .Include(r => r.Actions)
            .Include(r => r.SocialPost)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            ?? throw new InvalidOperationException($"Approval request {requestId} not found");

        if (!request.IsPending)
            throw new InvalidOperationException($"Request {requestId} is not pending approval");

        // Rejection needs no check for a prior action by this user; any rejection sends the post
        // to rejected.
        request.Reject(userId, reason);

        if (request.SocialPost != null)
        {
            request.SocialPost.MarkRejected();
        }

        await _context.SaveChangesAsync(ct);

        _logger.LogInformation("User {UserId} rejected request {RequestId}: {Reason}", userId, requestId, reason);
        return request;
    }

    public async Task<DppApprovalRequest> RequestChangesAsync(Guid requestId, Guid userId, string feedback, CancellationToken ct = default)
    {
        var request = await _context.DppApprovalRequests
            .Include(r => r.Actions)
            .Include(r => r.SocialPost)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            ?? throw new InvalidOperationException($"Approval request {requestId} not found");

        if (!request.IsPending)
            throw new InvalidOperationException($"Request {requestId} is not pending approval");

        request.RequestChanges(userId, feedback);

        if (request.SocialPost != null)
        {
            // Requesting changes returns the post to draft so it can be edited before
            // resubmitting.
            request.SocialPost.MarkDraft();
        }

        await _context.SaveChangesAsync(ct);

        _logger.LogInformation("User {UserId} requested changes on request {RequestId}", userId, requestId);
        return request;
    }

    public async Task<DppApprovalRequest> CancelAsync(Guid requestId, Guid userId, string? reason = null, CancellationToken ct = default)
    {
        var request = await _context.DppApprovalRequests
            .Include(r => r.Actions)
            .Include(r => r.SocialPost)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            ?? throw new InvalidOperationException($"Approval request {requestId} not found");

        // Cancellation does not check the request's status first; the post is moved back to draft
        // in the same save.
        request.Cancel(userId, reason);

        if (request.SocialPost != null)
        {
            request.SocialPost.MarkDraft();
        }

        await _context.SaveChangesAsync(ct);

        _logger.LogInformation("User {UserId} cancelled request {RequestId}", userId, requestId);
        return request;
    }

    public async Task<DppApprovalRequest> ResubmitAsync(Guid requestId, string? notes = null, CancellationToken ct = default)
    {
        // Actions are not included here; only the post is needed to move it back to pending.
        var request = await _context.DppApprovalRequests
            .Include(r => r.SocialPost)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            ?? throw new InvalidOperationException($"Approval request {requestId} not found");

        // Only rejected or changes-requested requests can be resubmitted; pending, approved,
        // cancelled or expired ones throw.
        if (request.Status != DppApprovalStatus.Rejected && request.Status != DppApprovalStatus.ChangesRequested)
            throw new InvalidOperationException("Can only resubmit rejected or changes-requested posts");

        request.Resubmit(notes);

        if (request.SocialPost != null)
        {
            request.SocialPost.MarkPendingApproval();
        }

        await _context.SaveChangesAsync(ct);

        _logger.LogInformation("Request {RequestId} resubmitted for approval", requestId);
        return request;
    }

    #endregion

    #region Approval Queries

    public async Task<bool> CanUserApproveAsync(Guid userId, Guid requestId, CancellationToken ct = default)
    {
        var request = await _context.DppApprovalRequests
            .Include(r => r.Workflow)
            .Include(r => r.Actions)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct);

        // Checks run cheapest first, and the identity store is queried only when the answer still
        // depends on the user's roles.
        if (request == null || !request.IsPending)
            return false;

        if (request.HasUserActioned(userId))
            return false;

        // A submitter can never approve their own request, even with no workflow or when listed as
        // an approver.
        if (request.SubmittedByUserId == userId)
            return false;

        // A request created without a workflow can be approved by any other user who has not
        // already acted on it.
        if (request.Workflow == null)
            return true;

        var approverIds = request.Workflow.GetApproverUserIdList();
        // Role names are split on commas with blanks dropped and whitespace trimmed, so "Admin,
        // Editor" gives Admin and Editor.
        var approverRoles = (request.Workflow.ApproverRoles ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With neither approver ids nor approver roles configured, any user may approve; otherwise
        // the user must be listed by id or hold one of the approver roles.
        if (!approverIds.Any() && approverRoles.Length == 0)
            return true;

        if (approverIds.Contains(userId))
            return true;

        // At this point the user is not in the id list, so with no roles configured there is
        // nothing else that could qualify them.
        if (approverRoles.Length == 0)
            return false;

        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user == null)
            return false;

        var userRoles = await _userManager.GetRolesAsync(user);
        // Role names match case-insensitively, so a user role "editor" satisfies a configured
        // "Editor".
        return userRoles.Any(ur => approverRoles.Contains(ur, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns false when no active default workflow exists, when the workflow does not cover the
    /// given platform, or when the user holds an auto-approve role; otherwise approval is required.
    /// </summary>
    public async Task<bool> RequiresApprovalAsync(Guid organizationId, Guid userId, DppPlatform? platform = null, CancellationToken ct = default)
    {
        var workflow = await GetDefaultWorkflowAsync(organizationId, ct);
        if (workflow == null)
            return false;

        if (!workflow.IsActive)
            return false;

        // The platform check is skipped when no platform is passed, so the workflow is then
        // treated as applying.
        if (platform.HasValue && !workflow.AppliesToPlatform(platform.Value))
            return false;

        if (workflow.AutoApproveForRoles && !string.IsNullOrEmpty(workflow.AutoApproveRoles))
        {
            // A user who cannot be found gets no auto-approval and falls through to requiring
            // approval.
            var user = await _userManager.FindByIdAsync(userId.ToString());
            if (user != null)
            {
                var userRoles = await _userManager.GetRolesAsync(user);
                var autoApproveRoles = workflow.AutoApproveRoles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                if (userRoles.Any(ur => autoApproveRoles.Contains(ur, StringComparer.OrdinalIgnoreCase)))
                {
                    _logger.LogDebug(
                        "User {UserId} auto-approved for DPP posting - has role in [{Roles}]",
                        userId, workflow.AutoApproveRoles);
                    return false;
                }
            }
        }

        return true;
    }

    #endregion

    #region Background Processing

    public async Task ProcessExpiredApprovalsAsync(CancellationToken ct = default)
    {
        // Selects pending requests whose expiry time is at or before the current UTC time;
        // requests without an expiry never time out.
        var expiredRequests = await _context.DppApprovalRequests
            .Include(r => r.Workflow)
            .Include(r => r.SocialPost)
            .Where(r => r.Status == DppApprovalStatus.Pending && r.ExpiresAt.HasValue && r.ExpiresAt.Value <= DateTime.UtcNow)
            .ToListAsync(ct);

        foreach (var request in expiredRequests)
        {
            // Requests without a workflow, or whose workflow cannot be loaded, use the plain
            // Expire action.
            var timeoutAction = request.Workflow?.TimeoutAction ?? DppApprovalTimeoutAction.Expire;
            request.Expire(timeoutAction);

            if (request.SocialPost != null)
            {
                // The post follows the timeout action: auto-approve publishes it as approved,
                // auto-reject marks it rejected, and any other action returns it to draft.
                switch (timeoutAction)
                {
                    case DppApprovalTimeoutAction.AutoApprove:
                        request.SocialPost.MarkApproved();
                        break;
                    case DppApprovalTimeoutAction.AutoReject:
                        request.SocialPost.MarkRejected();
                        break;
                    default:
                        request.SocialPost.MarkDraft();
                        break;
                }
            }

            _logger.LogInformation(
                "Processed expired approval request {RequestId} with action {Action}",
                request.Id, timeoutAction);
        }

        // All expired requests are saved in one batch after the loop; when none were found nothing
        // is saved.
        if (expiredRequests.Any())
        {
            await _context.SaveChangesAsync(ct);
            _logger.LogInformation("Processed {Count} expired approval requests", expiredRequests.Count);
        }
    }

    #endregion
}
