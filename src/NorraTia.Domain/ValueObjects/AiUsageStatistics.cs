namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Value object representing AI analysis usage statistics.
/// </summary>
public class AiUsageStatistics
{
    /// <summary>
    /// Total number of AI analyses performed.
    /// </summary>
    public int TotalAnalyses { get; set; }

    /// <summary>
    /// Number of successful AI analyses.
    /// </summary>
    public int SuccessfulAnalyses { get; set; }

    /// <summary>
    /// Number of failed AI analyses.
    /// </summary>
    public int FailedAnalyses { get; set; }

    /// <summary>
    /// Total tokens consumed.
    /// </summary>
    public int TotalTokensConsumed { get; set; }

    /// <summary>
    /// Total cost incurred in cents.
    /// </summary>
    public decimal TotalCostInCents { get; set; }

    /// <summary>
    /// Monthly limit for analyses (0 = unlimited).
    /// </summary>
    public int MonthlyLimit { get; set; }

    /// <summary>
    /// Remaining analyses for current period.
    /// </summary>
    public int RemainingAnalyses { get; set; }

    /// <summary>
    /// Current billing period start.
    /// </summary>
    public DateTime CurrentPeriodStart { get; set; }

    /// <summary>
    /// Current billing period end.
    /// </summary>
    public DateTime CurrentPeriodEnd { get; set; }

    /// <summary>
    /// Calculates success rate as a percentage (0-100).
    /// </summary>
    public decimal SuccessRate =>
        TotalAnalyses <= 0 ? 0 : SuccessfulAnalyses * 100.0m / TotalAnalyses;

    /// <summary>
    /// Calculates usage percentage against monthly limit (0-100).
    /// Returns 0 if unlimited.
    /// </summary>
    public decimal UsagePercentage =>
        MonthlyLimit <= 0 ? 0 : TotalAnalyses * 100.0m / MonthlyLimit;

    /// <summary>
    /// Calculates average cost per analysis in cents.
    /// </summary>
    public decimal AverageCostPerAnalysis =>
        TotalAnalyses <= 0 ? 0 : TotalCostInCents / TotalAnalyses;

    /// <summary>
    /// Calculates average tokens per analysis.
    /// </summary>
    public int AverageTokensPerAnalysis =>
        TotalAnalyses <= 0 ? 0 : TotalTokensConsumed / TotalAnalyses;

    /// <summary>
    /// Whether the user has unlimited analyses.
    /// </summary>
    public bool IsUnlimited => MonthlyLimit == 0;

    /// <summary>
    /// Whether the user has reached their monthly limit.
    /// </summary>
    public bool IsAtLimit => !IsUnlimited && RemainingAnalyses <= 0;

    /// <summary>
    /// Whether the user is approaching their limit (>80%).
    /// </summary>
    public bool IsApproachingLimit =>
        !IsUnlimited &&
        UsagePercentage >= 80 &&
        !IsAtLimit;
}
