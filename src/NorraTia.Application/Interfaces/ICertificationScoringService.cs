namespace NorraTia.Application.Interfaces;

/// <summary>
/// Handles score calculations with multipliers for certification leaderboards,
/// including rank/tier multipliers, experience-based multipliers, and
/// OP Score composition from certification points.
/// </summary>
public interface ICertificationScoringService
{
    /// <summary>
    /// Calculate the final score with multipliers applied: base * rankTier * experienceMult * successRateMult.
    /// Reads rank tier from User.CrewRankCode.
    /// </summary>
    Task<ScoringResult> CalculateFinalScoreAsync(int basePoints, Guid userId, string roleType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all applicable multipliers for a user based on their crew rank and certification progress.
    /// Includes rank tier multiplier (career progression), experience multiplier, and success rate multiplier.
    /// </summary>
    Task<UserMultipliers> GetUserMultipliersAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the certification-based multiplier for a specific role type.
    /// This is a bonus multiplier on top of the rank tier multiplier.
    /// </summary>
    Task<decimal> GetCertificationMultiplierAsync(Guid userId, string roleType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get experience multiplier based on hours in role.
    /// </summary>
    decimal GetExperienceMultiplier(decimal hoursInRole);

    /// <summary>
    /// Get success rate multiplier.
    /// </summary>
    decimal GetSuccessRateMultiplier(decimal successRate);

    /// <summary>
    /// Get displayable badges for a user based on their active certifications.
    /// </summary>
    Task<List<CertificationBadgeInfo>> GetUserBadgesAsync(Guid userId, int maxBadges = 5, CancellationToken cancellationToken = default);
}
