using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Reports;

/// <summary>
/// DTO for the activity report, containing summary metrics,
/// activity breakdown, recent activities, most active users,
/// popular items, and an activity heatmap.
/// </summary>
public class ActivityReportDto
{
    /// <summary>
    /// Every section starts non-null so consumers can read it without null checks.
    /// </summary>
    public ActivitySummaryDto Summary { get; set; } = new();
    public List<ActivityTypeBreakdownDto> ActivityByType { get; set; } = [];
    public List<RecentActivityDto> RecentActivities { get; set; } = [];
    public List<ActiveUserDto> MostActiveUsers { get; set; } = [];
    public List<PopularItemDto> PopularItems { get; set; } = [];
    public ActivityHeatmapDto Heatmap { get; set; } = new();
}

public class ActivitySummaryDto
{
    public int TotalActivities { get; set; }
    public int ActiveUsers { get; set; }
    public int ItemsModified { get; set; }
    public int PhotosUploaded { get; set; }
    /// <summary>
    /// Decimal, while ActiveUsersChange is int, so the two change figures are not in the same unit.
    /// </summary>
    public decimal TotalActivitiesChange { get; set; }
    /// <summary>
    /// Whole-number difference in users.
    /// </summary>
    public int ActiveUsersChange { get; set; }
    public decimal ItemsModifiedChange { get; set; }
    public decimal PhotosUploadedChange { get; set; }
}
