/*
 * Scoring data holders: ScoringResult turns base points and three multipliers into computed
 * totals, and UserMultipliers summarizes a user's multipliers and certification counts.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Points and multipliers calculated for an action
/// </summary>
public class ScoringResult
{
    public int BasePoints { get; set; }
    public decimal CertificationMultiplier { get; set; } = 1.0m;
    public decimal ExperienceMultiplier { get; set; } = 1.0m;
    public decimal SuccessRateMultiplier { get; set; } = 1.0m;
    /// <summary>
    /// Product recomputed on each read; the factors default to 1.0, so unset ones leave points
    /// unchanged, e.g. 1.5 × 1.2 × 1.0 = 1.8.
    /// </summary>
    public decimal TotalMultiplier => CertificationMultiplier * ExperienceMultiplier * SuccessRateMultiplier;
    /// <summary>
    /// Math.Round on a decimal rounds midpoints to even: 10 points at 1.25 gives 12.5, which
    /// becomes 12 before the int cast.
    /// </summary>
    public int FinalPoints => (int)Math.Round(BasePoints * TotalMultiplier);
    /// <summary>
    /// Negative when a multiplier below 1 pulls FinalPoints under BasePoints.
    /// </summary>
    public int BonusPoints => FinalPoints - BasePoints;
    public string? CertificationName { get; set; }
    public string? TierName { get; set; }
}

public class UserMultipliers
{
    public Guid UserId { get; set; }
    public decimal HighestCertificationMultiplier { get; set; } = 1.0m;
    public decimal AverageCertificationMultiplier { get; set; } = 1.0m;
    public decimal TotalExperienceMultiplier { get; set; } = 1.0m;
    public decimal OverallSuccessRate { get; set; }
    public int TotalCertifications { get; set; }
    public int MasterCertifications { get; set; }
    public Dictionary<string, decimal> MultipliersByRole { get; set; } = new();
}
