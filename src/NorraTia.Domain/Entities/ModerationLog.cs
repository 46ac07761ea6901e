using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a moderation action log for audit and tracking.
/// Tracks all moderation decisions for transparency and accountability.
/// </summary>
public class ModerationLog : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // Who took the action
    public Guid ModeratorId { get; set; }
    public virtual ApplicationUser Moderator { get; set; } = null!;

    // What was acted upon
    public string Action { get; set; } = string.Empty; // Mute, Ban, Warn, Approve, Reject, Delete
    public string TargetType { get; set; } = string.Empty; // User, Guide, Comment
    public Guid TargetId { get; set; }

    // Target user (if action is on a user)
    public Guid? TargetUserId { get; set; }
    public virtual ApplicationUser? TargetUser { get; set; }

    // Content being moderated
    public string? RelatedContentType { get; set; }
    public Guid? RelatedContentId { get; set; }

    // Report that triggered moderation (if applicable)
    public Guid? RelatedReportId { get; set; }
    public virtual ContentReport? RelatedReport { get; set; }

    // Details
    public string Reason { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string Severity { get; set; } = "Medium";

    // State tracking
    public string? PreviousState { get; set; } // JSON serialized state before action
    public string? NewState { get; set; } // JSON serialized state after action

    // Metadata
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>
    /// Unlike ModerationActionLog, this Duration is in days.
    /// </summary>
    public int? Duration { get; set; } // Duration in days (for temporary actions like Mute)
    public DateTime? ExpiresAt { get; set; }
    public bool IsReversed { get; set; }
    public DateTime? ReversedAt { get; set; }
    public Guid? ReversedById { get; set; }
    public string? ReversalReason { get; set; }

    /// <summary>
    /// Create a new moderation log entry.
    /// </summary>
    public static ModerationLog Create(
        Guid moderatorId,
        string action,
        string targetType,
        Guid targetId,
        string reason,
        Guid? targetUserId = null,
        string? relatedContentType = null,
        Guid? relatedContentId = null)
    {
        // SequentialGuid gives ordered ids, which keeps these log rows in creation order.
        // OrganizationId is not set here, so the caller must set it.
        return new ModerationLog
        {
            Id = SequentialGuid.NewGuid(),
            ModeratorId = moderatorId,
            Action = action,
            TargetType = targetType,
            TargetId = targetId,
            Reason = reason,
            TargetUserId = targetUserId,
            RelatedContentType = relatedContentType,
            RelatedContentId = relatedContentId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Set the duration for this moderation action.
    /// </summary>
    public void SetDuration(int durationInDays)
    {
        Duration = durationInDays;
        // Expiry is counted from CreatedAt, not from when this is called: created on day 1 with 7
        // days, it expires on day 8 even if set on day 3.
        ExpiresAt = CreatedAt.AddDays(durationInDays);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reverse this moderation action.
    /// </summary>
    public void Reverse(Guid reversedByUserId, string reason)
    {
        // Reversal keeps the original entry and adds who reversed it and why. Calling it again
        // overwrites those fields.
        IsReversed = true;
        ReversedAt = DateTime.UtcNow;
        ReversedById = reversedByUserId;
        ReversalReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }
}
