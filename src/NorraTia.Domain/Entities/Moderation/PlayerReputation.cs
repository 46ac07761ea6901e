/*
 * Keeps one user's reputation within an organization as a score clamped to 0–100, with a tier
 * derived from that score and counts of past actions. RecordModerationAction and ApplyPoints both
 * end by calling RecalculateTier, so ReputationTier and IsRestricted follow each score change.
 * RecordModerationAction resets DaysSinceLastViolation to zero, and IncrementDaysSinceViolation
 * adds one to it per call.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Moderation;

/// <summary>
/// Tracks player reputation score and history
/// </summary>
public class PlayerReputation : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid UserId { get; private set; }

    public decimal ReputationScore { get; private set; } = 100.00m;
    /// <summary>
    /// Create overrides this value with Exemplary, which is the tier that RecalculateTier gives for
    /// the starting score of 100.
    /// </summary>
    public ReputationTier ReputationTier { get; private set; } = ReputationTier.Good;
    public bool IsRestricted { get; private set; }

    // Violation Counts
    public int TotalWarnings { get; private set; }
    public int TotalMutes { get; private set; }
    public int TotalBans { get; private set; }

    public int DaysSinceLastViolation { get; private set; }

    private PlayerReputation() { }

    public static PlayerReputation Create(Guid organizationId, Guid userId)
    {
        return new PlayerReputation
        {
            OrganizationId = organizationId,
            UserId = userId,
            ReputationScore = 100.00m,
            ReputationTier = ReputationTier.Exemplary,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void RecordModerationAction(string actionType)
    {
        // ToLower makes matching case-insensitive, so "TempBan" counts as a tempban, while a null
        // actionType throws a NullReferenceException. An unrecognized type changes no count or
        // score but still resets DaysSinceLastViolation and recalculates the tier.
        switch (actionType.ToLower())
        {
            case "warning":
                TotalWarnings++;
                AdjustScore(-5m);
                break;
            case "mute":
            case "chatmute":
                TotalMutes++;
                AdjustScore(-10m);
                break;
            case "tempban":
                TotalBans++;
                AdjustScore(-20m);
                break;
            case "permanentban":
                TotalBans++;
                // A permanent ban sets the score straight to 0 instead of subtracting points, so
                // the tier always becomes Restricted.
                ReputationScore = 0;
                break;
        }

        DaysSinceLastViolation = 0;
        RecalculateTier();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Adds the points to the score (negative points lower it) and recalculates the tier.
    /// </summary>
    public void ApplyPoints(decimal points)
    {
        AdjustScore(points);
        RecalculateTier();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clamp keeps the score within 0–100. For example, 8 minus 10 gives 0, and 95 plus 10 gives
    /// 100.
    /// </summary>
    private void AdjustScore(decimal adjustment)
    {
        ReputationScore = Math.Clamp(ReputationScore + adjustment, 0, 100);
    }

    private void RecalculateTier()
    {
        // The arms are checked from top to bottom, and the first match wins. For example, starting
        // from 100, three tempbans give 40 (Fair), a fourth gives 20 (Poor), and a warning then
        // gives 15, which is Restricted and sets IsRestricted to true.
        ReputationTier = ReputationScore switch
        {
            >= 80 => ReputationTier.Exemplary,
            >= 60 => ReputationTier.Good,
            >= 40 => ReputationTier.Fair,
            >= 20 => ReputationTier.Poor,
            _ => ReputationTier.Restricted
        };

        IsRestricted = ReputationTier == ReputationTier.Restricted;
    }

    public void IncrementDaysSinceViolation()
    {
        DaysSinceLastViolation++;
        UpdatedAt = DateTime.UtcNow;
    }
}
