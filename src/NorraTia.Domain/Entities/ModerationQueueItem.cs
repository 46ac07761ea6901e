using NorraTia.SharedKernel;
using System;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an item in the moderation queue awaiting review.
/// Tracks flagging and moderation decisions for guides, comments, etc.
/// </summary>
public class ModerationQueueItem : BaseEntity, ITenantEntity
{
    // Multi-tenant
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // Content details
    public Guid ContentId { get; private set; }
    public string ContentType { get; private set; } = string.Empty; // Guide, Comment, UserBadge
    public Guid? ContentOwnerId { get; private set; }

    // Moderation details
    public string Reason { get; private set; } = string.Empty;
    public int Priority { get; private set; } // 1=Low, 2=Medium, 3=High
    public int FlagCount { get; private set; }
    public string Status { get; private set; } = "Pending"; // Pending, UnderReview, Approved, Rejected, Escalated

    // Review details
    public Guid? ReviewedBy { get; private set; }
    public DateTime? ReviewedAt { get; private set; }
    public string? ActionTaken { get; private set; }
    public string? Notes { get; private set; }
    public Guid? SubmittedByUserId { get; private set; }
    public Guid? FlaggedContentId { get; private set; }
    public virtual ContentFlag? FlaggedContent { get; private set; }

    // Private constructor for EF Core
    private ModerationQueueItem() { }

    /// <summary>
    /// Create a new moderation queue item.
    /// </summary>
    public static ModerationQueueItem Create(
        Guid organizationId,
        Guid contentId,
        string contentType,
        string reason,
        int priority = 1,
        Guid? contentOwnerId = null)
    {
        if (string.IsNullOrWhiteSpace(contentType))
            throw new ArgumentException("Content type is required", nameof(contentType));

        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Reason is required", nameof(reason));

        // Priority is accepted from 0 to 3 here and in UpdatePriority.
        if (priority < 0 || priority > 3)
            throw new ArgumentOutOfRangeException(nameof(priority), "Priority must be 0-3");

        return new ModerationQueueItem
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            ContentId = contentId,
            ContentType = contentType,
            ContentOwnerId = contentOwnerId,
            Reason = reason,
            Priority = priority,
            FlagCount = 1,
            Status = "Pending",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Increment the flag count for this content.
    /// </summary>
    public void IncrementFlagCount()
    {
        FlagCount++;

        // Auto-escalate priority if flagged multiple times
        if (FlagCount >= 5 && Priority < 3)
        {
            Priority = 3; // High
        }
        else if (FlagCount >= 3 && Priority < 2)
        {
            Priority = 2; // Medium
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Start moderator review of this content.
    /// </summary>
    public void StartReview(Guid reviewerId)
    {
        // StartReview records the reviewer but not ReviewedAt; that is set only by Approve or
        // Reject.
        Status = "UnderReview";
        ReviewedBy = reviewerId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Approve the content (after review, no violation found).
    /// </summary>
    public void Approve(string? notes = null)
    {
        // Status methods do not check the current status, so a decided item can be re-decided and
        // a later call overwrites the earlier one.
        Status = "Approved";
        ActionTaken = "Approved - No violation found";
        Notes = notes;
        ReviewedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reject the content and take action.
    /// </summary>
    public void Reject(string actionTaken, string? notes = null)
    {
        // A rejection must name the action taken; approval fills ActionTaken with fixed text
        // instead.
        if (string.IsNullOrWhiteSpace(actionTaken))
            throw new ArgumentException("Action taken is required", nameof(actionTaken));

        Status = "Rejected";
        ActionTaken = actionTaken;
        Notes = notes;
        ReviewedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Escalate this item to higher priority.
    /// </summary>
    public void Escalate(string? notes = null)
    {
        Status = "Escalated";
        // Escalate always sets the highest priority and replaces any earlier notes, including with
        // null.
        Priority = 3; // High
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the priority level.
    /// </summary>
    public void UpdatePriority(int newPriority)
    {
        if (newPriority < 0 || newPriority > 3)
            throw new ArgumentOutOfRangeException(nameof(newPriority), "Priority must be 0-3");

        Priority = newPriority;
        UpdatedAt = DateTime.UtcNow;
    }
}
