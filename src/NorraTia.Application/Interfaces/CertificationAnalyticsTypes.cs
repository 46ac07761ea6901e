namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of scenario evaluation.
/// </summary>
public record ScenarioResult(
    string ScenarioId,
    bool Passed,
    decimal Score,
    string Notes
);

/// <summary>
/// Tier progression payload for certification status.
/// </summary>
public record TierProgressResult(
    Domain.Enums.CertificationTier CurrentTier,
    Domain.Enums.CertificationTier? PreviousTier,
    bool TierAdvanced,
    decimal NewMultiplier
);

/// <summary>
/// Tier status result.
/// </summary>
public record TierStatusResult(
    Domain.Enums.CertificationTier CurrentTier,
    decimal CurrentMultiplier,
    decimal TotalHours,
    decimal SuccessRate,
    int TotalSessions,
    decimal HoursToNextTier,
    decimal SuccessRateToNextTier
);

/// <summary>
/// Comprehensive certification statistics for a user.
/// </summary>
public record UserCertificationStats(
    int TotalCertificates,
    int CompletedCertificates,
    int InProgressCertificates,
    int MasterCertifications,
    int SeniorCertifications,
    decimal TotalTrainingHours,
    decimal AverageScore,
    decimal HighestMultiplier,
    List<string> EarnedBadges
);
