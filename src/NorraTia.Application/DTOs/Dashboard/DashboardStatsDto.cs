namespace NorraTia.Application.DTOs.Dashboard;

/// <summary>
/// An organization's inventory, photo and maintenance counts for its dashboard, with this month's
/// additions and the latest activity.
/// </summary>
public class DashboardStatsDto
{
    public int TotalItems { get; set; }
    public int TotalRollingStock { get; set; }
    public int ItemsAddedThisMonth { get; set; }
    public decimal TotalValue { get; set; }
    public int TotalPhotos { get; set; }
    public int PhotosThisMonth { get; set; }
    public int PhotosAnalyzed { get; set; }
    public int TotalMaintenance { get; set; }
    public int MaintenanceLogsThisMonth { get; set; }
    public Dictionary<string, int> ItemsByType { get; set; } = new();
    public Dictionary<string, int> ItemsByScale { get; set; } = new();
    public List<ActivityDto> RecentActivity { get; set; } = new();
}
