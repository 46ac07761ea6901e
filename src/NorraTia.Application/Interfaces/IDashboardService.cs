using NorraTia.Application.DTOs.Admin;
using NorraTia.Application.DTOs.Dashboard;
using NorraTia.Application.Common.Models;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for dashboard statistics and analytics
/// </summary>
public interface IDashboardService
{
    /// <summary>
    /// Gets overall dashboard statistics for an organization
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dashboard statistics including inventory, AI usage, and activity</returns>
    Task<DashboardStatsDto> GetDashboardStatsAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets recently uploaded/processed photos
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="limit">Number of photos to return (default 10)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of recent photo summaries</returns>
    Task<List<RecentPhotoDto>> GetRecentPhotosAsync(Guid organizationId, int limit = 10, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets recent activity log entries
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="limit">Number of activities to return (default 10)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of recent activities</returns>
    Task<List<ActivityDto>> GetRecentActivityAsync(Guid organizationId, int limit = 10, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets current quota usage information
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Quota usage information</returns>
    Task<QuotaUsageDto> GetQuotaUsageAsync(Guid organizationId, CancellationToken cancellationToken = default);
}
