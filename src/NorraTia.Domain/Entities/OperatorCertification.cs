/*
 * Tracks one user's certification of a given type, with a level from 1 to 10, session progress
 * toward the next level, an optional expiry and an active flag. CompleteSession counts sessions
 * and calls LevelUp when the threshold is reached; LevelUp resets progress and raises the
 * threshold. Renew, Revoke and SetExpiration change the state that IsValid reads. IsValid passes
 * only for an active certification whose expiry is unset or still in the future.
 */
namespace NorraTia.Domain.Entities;

using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

/// <summary>
/// Operator certification and experience tracking for RailCommand operators
/// </summary>
public class OperatorCertification : BaseEntity
{
    // Foreign key
    public Guid UserId { get; private set; }

    // Navigation properties
    public virtual ApplicationUser User { get; private set; } = null!;

    // Certification Details
    public string CertificationType { get; private set; } = string.Empty; // Dispatcher, Engineer, Conductor, Brakeman, Yardmaster

    public int CertificationLevel { get; private set; } = 1; // 1-10

    public DateTime EarnedDate { get; private set; }

    public DateTime? ExpiresAt { get; private set; }

    // Experience
    public int SessionsCompleted { get; private set; }

    /// <summary>
    /// Create leaves this at 10 whatever the starting level; only LevelUp recalculates it.
    /// </summary>
    public int RequiredSessionsForNextLevel { get; private set; } = 10;

    // Validation
    public string? BadgeCode { get; private set; }

    public Guid? IssuingOrganizationId { get; private set; }

    public Guid? CertifiedByUserId { get; private set; }

    public string? Notes { get; private set; }

    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Additional certification data as JSON document
    /// </summary>
    public string? Metadata { get; private set; }

    private OperatorCertification() { }

    public static OperatorCertification Create(
        Guid userId,
        string certificationType,
        int certificationLevel = 1,
        Guid? issuingOrganizationId = null,
        Guid? certifiedByUserId = null)
    {
        if (string.IsNullOrWhiteSpace(certificationType))
            throw new ArgumentException("Certification type is required", nameof(certificationType));
        if (certificationLevel < 1 || certificationLevel > 10)
            throw new ArgumentException("Certification level must be between 1 and 10", nameof(certificationLevel));

        return new OperatorCertification
        {
            UserId = userId,
            CertificationType = certificationType,
            CertificationLevel = certificationLevel,
            EarnedDate = DateTime.UtcNow,
            IssuingOrganizationId = issuingOrganizationId,
            CertifiedByUserId = certifiedByUserId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Example: at level 1 with 9 sessions, the tenth session reaches 10, so LevelUp moves to level
    /// 2, resets sessions to 0 and sets the threshold to 20. At level 10, sessions keep counting
    /// and the level no longer changes.
    /// </summary>
    public void CompleteSession()
    {
        SessionsCompleted++;

        // Check for level up
        if (SessionsCompleted >= RequiredSessionsForNextLevel && CertificationLevel < 10)
        {
            LevelUp();
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Because it is public, it can also be called directly, which resets progress however many
    /// sessions are done. At level 10 it changes nothing, not even UpdatedAt.
    /// </summary>
    public void LevelUp()
    {
        if (CertificationLevel < 10)
        {
            CertificationLevel++;
            SessionsCompleted = 0;
            // Scale requirements: level 2=20, level 3=25, level 4=30, etc.
            RequiredSessionsForNextLevel = 10 + (CertificationLevel * 5);
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void SetExpiration(DateTime? expiresAt)
    {
        ExpiresAt = expiresAt;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Renew(int? extendMonths = 12)
    {
        // Extends from the current expiry if one is set, even one already past, and otherwise from
        // now. For example, an expiry two months past renewed by 12 lands ten months ahead.
        // Passing null removes the expiry.
        ExpiresAt = extendMonths.HasValue 
            ? (ExpiresAt ?? DateTime.UtcNow).AddMonths(extendMonths.Value)
            : null;
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Revoke(string? reason = null)
    {
        IsActive = false;
        if (!string.IsNullOrWhiteSpace(reason))
            Notes += $"\nRevoked: {reason}";
        UpdatedAt = DateTime.UtcNow;
    }

    public bool IsValid()
    {
        if (!IsActive)
            return false;
        // An expiry equal to the current time already counts as expired.
        if (ExpiresAt.HasValue && ExpiresAt.Value <= DateTime.UtcNow)
            return false;
        return true;
    }
}
