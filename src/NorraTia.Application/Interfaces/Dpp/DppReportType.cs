namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Enum defining available DPP report types.
/// </summary>
public enum DppReportType
{
    /// <summary>Campaign performance overview report.</summary>
    PerformanceOverview,

    /// <summary>Campaign-specific analytics and ROI analysis.</summary>
    CampaignAnalysis,

    /// <summary>Cross-platform performance comparison.</summary>
    PlatformComparison,

    /// <summary>Social engagement trends and analysis.</summary>
    SocialEngagement,

    /// <summary>Audience demographics and behavior insights.</summary>
    AudienceInsights,

    /// <summary>Content performance ranking and recommendations.</summary>
    ContentPerformance,

    /// <summary>Competitive benchmarking analysis.</summary>
    CompetitorBenchmark,

    /// <summary>Custom report with user-defined parameters.</summary>
    CustomReport,
}
