/*
 * Declares read-only report queries for one organization over a trailing window of days that
 * defaults to 30. Each returns a DTO or a list from the Reports DTO namespace: a full report,
 * summary, recent items, breakdown by type, top users, popular items or a heatmap.
 */
using NorraTia.Application.DTOs.Reports;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for generating activity reports and analytics
/// </summary>
public interface IActivityReportService
{
    Task<ActivityReportDto> GetActivityReportAsync(Guid organizationId, int days = 30, string? activityType = null, string? userId = null, CancellationToken cancellationToken = default);
    Task<ActivitySummaryDto> GetActivitySummaryAsync(Guid organizationId, int days = 30, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pages with skip and take, defaulting to the first 20; userId is a string here, not a Guid.
    /// </summary>
    Task<List<RecentActivityDto>> GetRecentActivitiesAsync(Guid organizationId, int days = 30, string? activityType = null, string? userId = null, int skip = 0, int take = 20, CancellationToken cancellationToken = default);
    Task<List<ActivityTypeBreakdownDto>> GetActivityBreakdownAsync(Guid organizationId, int days = 30, CancellationToken cancellationToken = default);
    /// <summary>
    /// take caps the list length and defaults to 10.
    /// </summary>
    Task<List<ActiveUserDto>> GetMostActiveUsersAsync(Guid organizationId, int days = 30, int take = 10, CancellationToken cancellationToken = default);
    Task<List<PopularItemDto>> GetPopularItemsAsync(Guid organizationId, int days = 30, int take = 10, CancellationToken cancellationToken = default);
    Task<ActivityHeatmapDto> GetActivityHeatmapAsync(Guid organizationId, int days = 30, CancellationToken cancellationToken = default);
}
