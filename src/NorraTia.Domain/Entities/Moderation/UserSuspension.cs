/*
 * Records one suspension of a user, tied to the moderation action that caused it. Create validates
 * the reasons, starts the suspension active, treats a missing expiry as permanent and sets a
 * 90-day appeal wait for permanent bans. The restriction lists are stored as JSON. End closes the
 * suspension, and Expire is the route for timed suspensions. IsExpired and TimeRemaining compare
 * ExpiresAt with the clock without changing any state.
 */
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Domain.Entities.Moderation;

/// <summary>
/// Active or historical suspension for a user
/// </summary>
public class UserSuspension : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid UserId { get; private set; }
    public Guid ModerationActionId { get; private set; }

    public SuspensionType SuspensionType { get; private set; }
    public SuspensionScope Scope { get; private set; }

    // Duration
    public DateTime StartedAt { get; private set; }
    public DateTime? ExpiresAt { get; private set; }
    public bool IsActive { get; private set; }
    /// <summary>
    /// Set purely from expiresAt being null, regardless of SuspensionType.
    /// </summary>
    public bool IsPermanent { get; private set; }

    // Details
    public string Reason { get; private set; } = string.Empty;
    public string PublicReason { get; private set; } = string.Empty;
    public string? InternalNotes { get; private set; }

    // Restrictions
    public string? RestrictedFeatures { get; private set; } // JSON array
    public string? AllowedActions { get; private set; } // JSON array - specific overrides

    // Player Notification
    public bool PlayerNotified { get; private set; }
    public DateTime? PlayerNotifiedAt { get; private set; }
    public bool PlayerAcknowledged { get; private set; }
    public DateTime? PlayerAcknowledgedAt { get; private set; }

    // Login Attempts (while suspended)
    public int LoginAttemptsSinceSuspension { get; private set; }

    // Appeal
    public DateTime? AppealEligibleAt { get; private set; }
    public bool AppealSubmitted { get; private set; }
    public Guid? AppealId { get; private set; }

    // End
    public DateTime? EndedAt { get; private set; }
    public string? EndReason { get; private set; }
    public Guid? EndedBy { get; private set; }

    private UserSuspension() { }

    public static UserSuspension Create(
        Guid organizationId,
        Guid userId,
        Guid moderationActionId,
        SuspensionType suspensionType,
        SuspensionScope scope,
        string reason,
        string publicReason,
        DateTime? expiresAt = null)
    {
        // Both reasons must contain non-whitespace text, or an ArgumentException naming the
        // parameter is thrown.
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Reason is required", nameof(reason));
        if (string.IsNullOrWhiteSpace(publicReason))
            throw new ArgumentException("Public reason is required", nameof(publicReason));

        var suspension = new UserSuspension
        {
            OrganizationId = organizationId,
            UserId = userId,
            ModerationActionId = moderationActionId,
            SuspensionType = suspensionType,
            Scope = scope,
            Reason = reason,
            PublicReason = publicReason,
            StartedAt = DateTime.UtcNow,
            ExpiresAt = expiresAt,
            IsActive = true,
            IsPermanent = expiresAt == null,
            CreatedAt = DateTime.UtcNow
        };

        // Set appeal eligibility for permanent suspensions
        if (expiresAt == null && suspensionType == SuspensionType.PermanentBan)
        {
            // Set only when there is no expiry and the type is PermanentBan. Every other
            // suspension keeps a null AppealEligibleAt.
            suspension.AppealEligibleAt = DateTime.UtcNow.AddDays(90); // 90 days before first appeal
        }

        return suspension;
    }

    /// <summary>
    /// RestrictedFeatures is always replaced. AllowedActions is replaced only when a list is
    /// passed, so passing null keeps any earlier overrides.
    /// </summary>
    public void SetRestrictions(List<string> restrictedFeatures, List<string>? allowedActions = null)
    {
        RestrictedFeatures = JsonSerializer.Serialize(restrictedFeatures);
        
        if (allowedActions != null)
        {
            AllowedActions = JsonSerializer.Serialize(allowedActions);
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns a new list on each call, and returns an empty list when nothing is stored or the
    /// stored JSON is null.
    /// </summary>
    public List<string> GetRestrictedFeatures()
    {
        if (string.IsNullOrEmpty(RestrictedFeatures)) return new List<string>();
        return JsonSerializer.Deserialize<List<string>>(RestrictedFeatures) ?? new List<string>();
    }

    public void NotifyPlayer()
    {
        PlayerNotified = true;
        PlayerNotifiedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AcknowledgeByPlayer()
    {
        PlayerAcknowledged = true;
        PlayerAcknowledgedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordLoginAttempt()
    {
        LoginAttemptsSinceSuspension++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkAppeal(Guid appealId)
    {
        AppealSubmitted = true;
        AppealId = appealId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// End does not check IsActive, so a second call overwrites EndedAt, EndReason and EndedBy.
    /// </summary>
    public void End(string reason, Guid? endedBy = null)
    {
        IsActive = false;
        EndedAt = DateTime.UtcNow;
        EndReason = reason;
        EndedBy = endedBy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Throws for suspensions without an expiry. It does not compare ExpiresAt with the clock;
    /// IsExpired is the method that does.
    /// </summary>
    public void Expire()
    {
        if (ExpiresAt == null)
            throw new InvalidOperationException("Suspension does not have expiration");

        End("Expired");
    }

    public bool IsExpired()
    {
        // IsActive is ignored here, so an ended suspension that is past its expiry still reports
        // true. The comparison uses >=, so the exact expiry instant already counts as expired.
        return ExpiresAt.HasValue && DateTime.UtcNow >= ExpiresAt.Value;
    }

    /// <summary>
    /// Returns null for permanent or inactive suspensions and floors the result at zero. For
    /// example, a suspension that is still active but expired two hours ago returns TimeSpan.Zero.
    /// </summary>
    public TimeSpan? TimeRemaining()
    {
        if (!ExpiresAt.HasValue || !IsActive) return null;
        var remaining = ExpiresAt.Value - DateTime.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
