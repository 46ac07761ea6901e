/*
 * Defines a parameterless dashboard query whose result is a DashboardStatsDto holding inventory,
 * listing, sales, revenue and photo figures plus recent activity entries; these types only carry
 * data and compute nothing.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dashboard;

public class GetDashboardStatsQuery : IQuery<DashboardStatsDto>;

public class DashboardStatsDto
{
    public int TotalInventoryItems { get; set; }
    public decimal TotalInventoryValue { get; set; }
    public int ActiveListings { get; set; }
    public int RecentSales { get; set; }
    public decimal MonthlyRevenue { get; set; }
    public int PhotosAnalyzed { get; set; }
    public int ItemsNeedingAttention { get; set; }
    /// <summary>
    /// Starts as an empty list, so readers get no activities rather than null unless it is
    /// replaced.
    /// </summary>
    public List<RecentActivityDto> RecentActivities { get; set; } = new();
}

public class RecentActivityDto
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Icon and link may be null when an activity has neither.
    /// </summary>
    public string? IconName { get; set; }
    public string? Link { get; set; }
}
