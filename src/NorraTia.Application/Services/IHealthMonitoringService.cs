/*
 * Declares dashboard reads of recent system activity, active alerts and an overall health
 * snapshot.
 */
using NorraTia.Application.DTOs;

namespace NorraTia.Application.Services;

public interface IHealthMonitoringService
{
    /// <summary>
    /// Both recent-activity methods share the same signature and a default count of 10.
    /// </summary>
    Task<List<SystemActivityDto>> GetRecentActivitiesAsync(int count = 10, CancellationToken cancellationToken = default);
    Task<List<SystemActivityDto>> GetRecentActivityAsync(int count = 10, CancellationToken cancellationToken = default);
    Task<List<SystemAlertDto>> GetActiveAlertsAsync(CancellationToken cancellationToken = default);
    Task<SystemHealthDto> GetSystemHealthAsync(CancellationToken cancellationToken = default);
}
