namespace NorraTia.Application.DTOs.Admin;

/// <summary>
/// Rates here mix double and decimal types, and nothing fixes whether they are fractions or
/// percentages.
/// </summary>
public class AdminStatsDto
{
    public int TotalUsers { get; set; }
    public int NewUsersToday { get; set; }
    public int ActiveSubscriptions { get; set; }
    public decimal SubscriptionGrowthRate { get; set; }
    public decimal MonthlyRevenue { get; set; }
    public decimal AverageRevenuePerUser { get; set; }
    public double UptimePercent { get; set; }
    public int ApiCallsToday { get; set; }
    public double ApiSuccessRate { get; set; }
    public int AverageResponseTime { get; set; }
    public double ErrorRate { get; set; }
}

/// <summary>
/// Comprehensive FinOps dashboard statistics with SaaS metrics, cost tracking, and financial health indicators.
/// </summary>
public class FinOpsStatsDto
{
    // Revenue Metrics
    public decimal MonthlyRecurringRevenue { get; set; }
    /// <summary>
    /// Kept as its own field so it need not equal twelve times MonthlyRecurringRevenue.
    /// </summary>
    public decimal AnnualRecurringRevenue { get; set; }
    public decimal AverageRevenuePerUser { get; set; }
    public int ActiveSubscriptions { get; set; }
    public int TotalUsers { get; set; }
    public decimal RevenueGrowthRate { get; set; }
    /// <summary>
    /// Sub-objects and lists start non-null, so a partly filled dashboard still serializes without
    /// null checks.
    /// </summary>
    public List<PlanBreakdownDto> PlanBreakdown { get; set; } = new();
    public List<GeographicRevenueDto> GeographicRevenue { get; set; } = new();

    // Historical Revenue Data (for trend chart)
    public List<MonthlyRevenueDto> RevenueHistory { get; set; } = new();

    // User Retention & Cohort Analysis
    public List<CohortRetentionDto> CohortRetention { get; set; } = new();

    // Cost Management with Azure Breakdown
    public CostAnalysisDto Costs { get; set; } = new();

    // Unit Economics (LTV, CAC, Payback)
    public UnitEconomicsDto UnitEconomics { get; set; } = new();

    // Payment Health & Churn Analysis
    public PaymentHealthDto PaymentHealth { get; set; } = new();

    // SaaS Metrics
    public SaaSMetricsDto SaaSMetrics { get; set; } = new();
}

/// <summary>
/// Monthly revenue data point for historical trend charting.
/// </summary>
public class MonthlyRevenueDto
{
    /// <summary>
    /// Month holds a label string, and Year is kept apart to order points across a year boundary.
    /// </summary>
    public string Month { get; set; } = string.Empty;
    public int Year { get; set; }
    public decimal Revenue { get; set; }
    public decimal GrowthRate { get; set; }
}

/// <summary>
/// Cohort retention analysis data.
/// </summary>
public class CohortRetentionDto
{
    public string CohortMonth { get; set; } = string.Empty;
    public int InitialCount { get; set; }
    /// <summary>
    /// Month 0 defaults to 100 since the whole cohort counts as retained at signup. Later months
    /// stay null until the cohort is old enough to measure.
    /// </summary>
    public decimal Month0Retention { get; set; } = 100;
    public decimal? Month1Retention { get; set; }
    public decimal? Month3Retention { get; set; }
    public decimal? Month6Retention { get; set; }
    public decimal? Month12Retention { get; set; }
}

/// <summary>
/// Detailed cost analysis with Azure resource breakdown and unit economics.
/// </summary>
public class CostAnalysisDto
{
    public decimal TotalAzureCosts { get; set; }
    /// <summary>
    /// AI, payment processing and support costs sit beside the Azure total and may roll up into
    /// TotalMonthlyCosts.
    /// </summary>
    public decimal AiServices { get; set; }
    public decimal StripeProcessing { get; set; }
    public decimal AzureSupport { get; set; }
    public decimal TotalMonthlyCosts { get; set; }
    public decimal GrossMargin { get; set; }
    
    // Detailed Azure Breakdown
    public List<AzureCostCategoryDto> AzureCostCategories { get; set; } = new();
    public List<AzureResourceCostDto> AzureResources { get; set; } = new();
    
    // Unit Economics
    public CostPerUserDto CostPerUser { get; set; } = new();
    public BreakEvenDto BreakEven { get; set; } = new();
}

/// <summary>
/// Azure cost breakdown by category (Compute, Database, Storage, Monitoring).
/// </summary>
/// <summary>
/// An estimated monthly cost of one cloud resource.
/// </summary>
public class AzureResourceCostDto
{
    public string Name { get; set; } = string.Empty;
    public string ResourceType { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public decimal EstimatedMonthlyCost { get; set; }
    public string Location { get; set; } = string.Empty;
    public string? Notes { get; set; }
}

public class AzureCostCategoryDto
{
    public string Category { get; set; } = string.Empty;
    public decimal MonthlyCost { get; set; }
    /// <summary>
    /// CssColorClass defaults to bg-brand-primary, so a category without a color still renders.
    /// </summary>
    public decimal PercentageOfTotal { get; set; }

    /// <summary>
    /// CSS color class used when rendering this category.
    /// </summary>
    public string CssColorClass { get; set; } = "bg-brand-primary";
}

/// <summary>
/// Monthly cost per user breakdown.
/// </summary>
public class CostPerUserDto
{
    public decimal AzureCostPerUser { get; set; }
    public decimal TotalCostPerUser { get; set; }
    public decimal AverageRevenuePerUser { get; set; }
    public decimal MarginPerUser { get; set; }
    public int TotalActiveUsers { get; set; }
}

/// <summary>
/// Break-even analysis for sustainability planning.
/// </summary>
public class BreakEvenDto
{
    public decimal FixedMonthlyCosts { get; set; }
    /// <summary>
    /// Each break-even figure is a whole count of users or organizations on a single plan.
    /// </summary>
    public int BreakEvenHobbyistUsers { get; set; }
    public int BreakEvenFamilyUsers { get; set; }
    public int BreakEvenProUsers { get; set; }
    public int BreakEvenClubOrgs { get; set; }
    public int BreakEvenMuseumOrgs { get; set; }
    public decimal MonthlyBurnRate { get; set; }
    public decimal RunwayMonths { get; set; }
}

/// <summary>
/// Unit economics metrics: LTV, CAC, and payback period.
/// </summary>
public class UnitEconomicsDto
{
    public decimal CustomerLifetimeValue { get; set; }
    public decimal CustomerAcquisitionCost { get; set; }
    /// <summary>
    /// Carried as a value, so a zero CustomerAcquisitionCost never has to be divided here.
    /// </summary>
    public decimal LtvCacRatio { get; set; }
    public decimal PaybackPeriodMonths { get; set; }
    public decimal AverageRetentionMonths { get; set; }
}

/// <summary>
/// Payment health metrics including success rates and churn analysis.
/// </summary>
public class PaymentHealthDto
{
    /// <summary>
    /// Failure counts and rates travel together; whether the rates are fractions or percentages is
    /// left to the producer.
    /// </summary>
    public decimal SuccessRate { get; set; }
    public decimal FailureRate { get; set; }
    public decimal InsufficientFundsRate { get; set; }
    public decimal ExpiredCardsRate { get; set; }
    public decimal InvalidCardsRate { get; set; }
    public decimal OtherFailuresRate { get; set; }
    public int TotalTransactions { get; set; }
    public int FailedTransactions { get; set; }
}

/// <summary>
/// SaaS industry-standard metrics for investor-ready reporting.
/// </summary>
public class SaaSMetricsDto
{
    /// <summary>
    /// Month-over-Month revenue growth rate as a percentage.
    /// </summary>
    public decimal MonthlyGrowthRate { get; set; }

    /// <summary>
    /// Net Revenue Retention (NRR) as a percentage. Tracks revenue from existing customers including expansions and contractions.
    /// </summary>
    public decimal NetRevenueRetention { get; set; }

    /// <summary>
    /// Gross Revenue Retention (GRR) as a percentage. Tracks revenue from existing customers excluding expansions.
    /// </summary>
    public decimal GrossRevenueRetention { get; set; }

    /// <summary>
    /// Rule of 40 score: MRR Growth % + Net Profit Margin %. A score >= 40 indicates a healthy balance between growth and profitability.
    /// </summary>
    public decimal RuleOf40Score { get; set; }

    /// <summary>
    /// Monthly churn rate as a percentage.
    /// </summary>
    public decimal ChurnRate { get; set; }

    /// <summary>
    /// Overall SaaS health grade (A, B, C, D, F) based on key metrics.
    /// </summary>
    public string HealthGrade { get; set; } = "A";
}

// ── 404 Analytics Dashboard ──

/// <summary>
/// A single not-found event returned by the admin analytics dashboard.
/// Mirrors <see cref="NorraTia.Domain.Entities.NotFoundEvent"/> but with
/// only the columns the UI needs.
/// </summary>
public sealed record NotFoundEventDto(
    Guid Id,
    string RequestPath,
    string QueryString,
    string HttpMethod,
    string Referer,
    string UserAgent,
    string RemoteIpAnonymized,
    string UserId,
    Guid? OrganizationId,
    DateTime OccurredAt);
