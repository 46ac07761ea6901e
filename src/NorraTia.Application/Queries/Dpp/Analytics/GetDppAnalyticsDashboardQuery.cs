using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dpp.Analytics;

/// <summary>
/// Query to get DPP analytics dashboard data.
/// </summary>
public record GetDppAnalyticsDashboardQuery : IQuery<GetDppAnalyticsDashboardResult>
{
    /// <summary>
    /// Get dashboard for specific campaign (optional).
    /// </summary>
    public Guid? CampaignId { get; init; }

    /// <summary>
    /// Date range start.
    /// </summary>
    public DateTime StartDate { get; init; }

    /// <summary>
    /// Date range end.
    /// </summary>
    public DateTime EndDate { get; init; }
}

/// <summary>
/// Result of DppAnalytics dashboard query.
/// </summary>
public class GetDppAnalyticsDashboardResult
{
    /// <summary>
    /// Every property starts non-null, so a handler that returns early still yields an empty
    /// dashboard with zeroed totals and empty lists.
    /// </summary>
    public DppAnalyticsSummary Summary { get; set; } = new();
    public List<DppCampaignPerformance> CampaignPerformance { get; set; } = new();
    public List<DppSocialPostPerformance> TopPosts { get; set; } = new();
    public List<DppPlatformBreakdown> PlatformBreakdown { get; set; } = new();
    public List<DppDailyMetrics> DailyMetrics { get; set; } = new();
    /// <summary>
    /// Collaborator totals ignore the query's date range and campaign filter; the handler reads
    /// lifetime email counters for the whole tenant.
    /// </summary>
    public DppCollaboratorStats CollaboratorStats { get; set; } = new();
}
