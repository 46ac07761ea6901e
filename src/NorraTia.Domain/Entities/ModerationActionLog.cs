using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Audit log for moderation actions (mute, ban, deprivilege)
/// </summary>
public class ModerationActionLog : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;
    
    /// <summary>
    /// Both user ids are set only at creation and are not validated here.
    /// </summary>
    public Guid TargetUserId { get; private set; }
    public Guid ModeratorId { get; private set; }
    
    /// <summary>
    /// Type: Mute, Ban, Deprivilege, Suspend
    /// </summary>
    public string ActionType { get; private set; } = string.Empty;
    
    /// <summary>
    /// Reason for the action
    /// </summary>
    public string Reason { get; private set; } = string.Empty;
    
    /// <summary>
    /// Duration in minutes (null for permanent)
    /// </summary>
    public int? Duration { get; private set; }
    
    /// <summary>
    /// When the action expires (null if permanent or no expiration)
    /// </summary>
    public DateTime? ExpiresAt { get; private set; }
    
    /// <summary>
    /// Whether the action is currently active
    /// </summary>
    public bool IsActive { get; private set; }
    
    /// <summary>
    /// Additional notes from moderator
    /// </summary>
    public string? Notes { get; private set; }
    
    /// <summary>
    /// Related content or entity ID if applicable
    /// </summary>
    public Guid? RelatedContentId { get; private set; }
    
    /// <summary>
    /// Type of related content (comment, guide, etc.)
    /// </summary>
    public string? RelatedContentType { get; private set; }
    public Guid? ModerationItemId { get; private set; }

    private ModerationActionLog() { } // EF Core

    /// <summary>
    /// Create a new moderation action log
    /// </summary>
    public static ModerationActionLog Create(
        Guid organizationId,
        Guid targetUserId,
        Guid moderatorId,
        string actionType,
        string reason,
        int? durationMinutes = null,
        string? notes = null,
        Guid? relatedContentId = null,
        string? relatedContentType = null)
    {
        // Action type and reason must be non-blank; the other text fields may be null.
        if (string.IsNullOrWhiteSpace(actionType))
            throw new ArgumentException("Action type is required", nameof(actionType));
        
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Reason is required", nameof(reason));

        // Created active, with CreatedAt and UpdatedAt taken from separate clock reads.
        var log = new ModerationActionLog
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            TargetUserId = targetUserId,
            ModeratorId = moderatorId,
            ActionType = actionType,
            Reason = reason,
            Duration = durationMinutes,
            Notes = notes,
            RelatedContentId = relatedContentId,
            RelatedContentType = relatedContentType,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // Calculate expiration if duration is specified
        if (durationMinutes.HasValue)
        {
            // The expiry is counted from creation, so 60 minutes made at 10:00 UTC expires at
            // 11:00 UTC. With no duration ExpiresAt stays null, which IsExpired reads as never
            // expiring.
            log.ExpiresAt = DateTime.UtcNow.AddMinutes(durationMinutes.Value);
        }

        return log;
    }

    /// <summary>
    /// Mark this action as inactive (when user is unmuted/unbanned)
    /// </summary>
    public void Deactivate()
    {
        // Deactivate only clears IsActive; ExpiresAt is kept for the audit trail.
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Extend the duration of this action
    /// </summary>
    public void ExtendDuration(int additionalMinutes)
    {
        // Only positive extensions are allowed; shortening is not supported here.
        if (additionalMinutes <= 0)
            throw new ArgumentException("Duration must be positive", nameof(additionalMinutes));

        // Only actions with an expiry are extended: 60 minutes plus 30 gives Duration 90 and moves
        // ExpiresAt 30 minutes later. Actions without an expiry keep their fields and only
        // UpdatedAt changes.
        if (ExpiresAt.HasValue)
        {
            ExpiresAt = ExpiresAt.Value.AddMinutes(additionalMinutes);
            Duration = (Duration ?? 0) + additionalMinutes;
        }
        
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Check if this action has expired
    /// </summary>
    public bool IsExpired()
    {
        if (!ExpiresAt.HasValue) return false;
        // Expiry is strict: at exactly ExpiresAt the action still counts as not expired. This
        // check ignores IsActive.
        return DateTime.UtcNow > ExpiresAt.Value;
    }
}
