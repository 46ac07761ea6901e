/*
 * Tracks one approval request for a social post and moves its Status as users approve, reject, ask
 * for changes or cancel, or as a timeout is applied. Each user step appends a DppApprovalAction to
 * Actions, bumps a counter where relevant and then sets Status. Actions therefore keeps the full
 * history, while the counters describe only the current round. Resubmit returns the request to
 * Pending and zeroes the counters. HasUserActioned compares action times with SubmittedAt to tell
 * rounds apart. Expire adds no action and applies whichever timeout outcome the caller passes in.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Tracks a DPP content approval request for a social post.
/// </summary>
public class DppApprovalRequest : BaseEntity
{
    public Guid OrganizationId { get; private set; }
    public Guid SocialPostId { get; private set; }
    public Guid? WorkflowId { get; private set; }

    public DppApprovalStatus Status { get; private set; }

    /// <summary>Number of approvals received so far.</summary>
    public int CurrentApprovals { get; private set; }

    /// <summary>Number of rejections received so far.</summary>
    public int CurrentRejections { get; private set; }

    /// <summary>Minimum approvals needed (from workflow or default 1).</summary>
    public int RequiredApprovals { get; private set; } = 1;

    public Guid SubmittedByUserId { get; private set; }
    public DateTime SubmittedAt { get; private set; }
    public DateTime? ApprovedAt { get; private set; }
    public DateTime? RejectedAt { get; private set; }
    public DateTime? ExpiresAt { get; private set; }
    public string? Notes { get; private set; }

    public virtual DppSocialPost SocialPost { get; private set; } = null!;
    public virtual DppApprovalWorkflow? Workflow { get; private set; }
    public virtual ICollection<DppApprovalAction> Actions { get; private set; } = new List<DppApprovalAction>();

    private DppApprovalRequest() { }

    public static DppApprovalRequest Create(
        Guid organizationId,
        Guid socialPostId,
        Guid submittedByUserId,
        Guid? workflowId = null,
        int requiredApprovals = 1,
        int? timeoutHours = null)
    {
        // Status is not assigned here, so it starts at the default value of DppApprovalStatus.
        // requiredApprovals is stored as given, with no range check.
        var request = new DppApprovalRequest
        {
            Id = Guid.NewGuid(),
            PublicId = Guid.NewGuid().ToString("N")[..12],
            OrganizationId = organizationId,
            SocialPostId = socialPostId,
            WorkflowId = workflowId,
            SubmittedByUserId = submittedByUserId,
            SubmittedAt = DateTime.UtcNow,
            RequiredApprovals = requiredApprovals,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // ExpiresAt is only set when a timeout is given; for example, timeoutHours 48 puts the
        // deadline two days after creation. Without one, IsExpired stays false.
        if (timeoutHours.HasValue)
        {
            request.ExpiresAt = DateTime.UtcNow.AddHours(timeoutHours.Value);
        }

        return request;
    }

    public void Approve(Guid userId, string? comment = null)
    {
        var action = DppApprovalAction.Create(Id, userId, DppApprovalActionType.Approve, comment);
        Actions.Add(action);
        // The counter rises on every call, whatever the user, so callers wanting one vote per user
        // must check HasUserActioned first.
        CurrentApprovals++;

        // With RequiredApprovals 2, the first call leaves CurrentApprovals at 1 and Status
        // unchanged, and the second makes it 2 and sets Approved. A required value of 0 or less
        // approves on the first call.
        if (CurrentApprovals >= RequiredApprovals)
        {
            Status = DppApprovalStatus.Approved;
            ApprovedAt = DateTime.UtcNow;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    public void Reject(Guid userId, string? reason = null)
    {
        var action = DppApprovalAction.Create(Id, userId, DppApprovalActionType.Reject, reason);
        Actions.Add(action);
        CurrentRejections++;

        // One rejection sets Rejected at once, whatever CurrentApprovals or RequiredApprovals
        // hold, and the reason also replaces Notes.
        Status = DppApprovalStatus.Rejected;
        RejectedAt = DateTime.UtcNow;
        Notes = reason;

        UpdatedAt = DateTime.UtcNow;
    }

    public void RequestChanges(Guid userId, string feedback)
    {
        var action = DppApprovalAction.Create(Id, userId, DppApprovalActionType.RequestChanges, feedback);
        Actions.Add(action);

        // Requesting changes moves Status without touching either counter, and the feedback
        // overwrites any earlier Notes.
        Status = DppApprovalStatus.ChangesRequested;
        Notes = feedback;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Counters reset and SubmittedAt moves to now, so approvals and rejections from the earlier
    /// round neither count nor mark their users as having acted. ApprovedAt and the action history
    /// are kept.
    /// </summary>
    public void Resubmit(string? notes = null)
    {
        Status = DppApprovalStatus.Pending;
        SubmittedAt = DateTime.UtcNow;
        CurrentApprovals = 0;
        CurrentRejections = 0;
        Notes = notes;
        RejectedAt = null;

        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel(Guid userId, string? reason = null)
    {
        var action = DppApprovalAction.Create(Id, userId, DppApprovalActionType.Cancel, reason);
        Actions.Add(action);

        // Cancelling changes neither counter nor any timestamp besides UpdatedAt.
        Status = DppApprovalStatus.Cancelled;
        Notes = reason;

        UpdatedAt = DateTime.UtcNow;
    }

    public void Expire(DppApprovalTimeoutAction timeoutAction)
    {
        // No entry is added to Actions here, so a timeout outcome shows only in Status, Notes and
        // the timestamps. Any timeout action not matched by a case falls through to Expired.
        switch (timeoutAction)
        {
            case DppApprovalTimeoutAction.AutoApprove:
                Status = DppApprovalStatus.Approved;
                ApprovedAt = DateTime.UtcNow;
                Notes = "Auto-approved due to timeout";
                break;
            case DppApprovalTimeoutAction.AutoReject:
                Status = DppApprovalStatus.Rejected;
                RejectedAt = DateTime.UtcNow;
                Notes = "Auto-rejected due to timeout";
                break;
            case DppApprovalTimeoutAction.Escalate:
                Status = DppApprovalStatus.Escalated;
                Notes = "Escalated due to timeout";
                break;
            default:
                Status = DppApprovalStatus.Expired;
                Notes = "Expired without action";
                break;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// IsExpired needs a deadline that has passed and a Pending status. Once Expire or any other
    /// step moves Status away from Pending, it reads false even after the deadline.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && DateTime.UtcNow > ExpiresAt.Value && Status == DppApprovalStatus.Pending;
    public bool IsPending => Status == DppApprovalStatus.Pending;
    public bool IsApproved => Status == DppApprovalStatus.Approved;
    public bool IsRejected => Status == DppApprovalStatus.Rejected;
    public bool NeedsChanges => Status == DppApprovalStatus.ChangesRequested;

    /// <summary>
    /// Only Approve and Reject in the current round (since SubmittedAt) count; RequestChanges and
    /// Cancel do not mark a user as having acted.
    /// </summary>
    public bool HasUserActioned(Guid userId) => Actions.Any(a => a.UserId == userId && a.ActionedAt >= SubmittedAt && (a.ActionType == DppApprovalActionType.Approve || a.ActionType == DppApprovalActionType.Reject));
}
