/*
 * Builds monitoring data from the tenant database: a merged feed of recent logins and security
 * events, alerts derived from counts against fixed thresholds, and a health snapshot whose status
 * comes from query timing and today's login success rate. Each method reads through the shared
 * TenantDbContext, awaiting its queries one after another. On any exception a method logs it and
 * returns an empty or minimal result instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Health monitoring and system activity tracking service.
/// </summary>
public class HealthMonitoringService : IHealthMonitoringService
{
    private readonly TenantDbContext _context;
    private readonly ILogger<HealthMonitoringService> _logger;

    public HealthMonitoringService(TenantDbContext context, ILogger<HealthMonitoringService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Get recent system activities (login attempts, user actions, etc.).
    /// </summary>
    public async Task<List<SystemActivityDto>> GetRecentActivitiesAsync(int count = 10, CancellationToken cancellationToken = default)
    {
        // Any failure, cancellation included, is logged and yields an empty list, so callers
        // cannot tell an error from no activity.
        try
        {
            var activities = new List<SystemActivityDto>();

            // Get recent login attempts
            var loginAttempts = await _context.LoginAudits
                .OrderByDescending(la => la.CreatedAt)
                .Take(count)
                .Select(la => new SystemActivityDto
                {
                    Id = la.Id,
                    Timestamp = la.CreatedAt,
                    ActivityType = la.Success ? "Login Success" : "Login Failed",
                    Message = $"User login {(la.Success ? "successful" : "failed")}: {la.Email}",
                    UserId = la.UserId.ToString(),
                    IpAddress = la.IpAddress,
                    Level = la.Success ? "Info" : "Warning"
                })
                .ToListAsync(cancellationToken);
            // Up to count logins and count / 2 security events are fetched; with count 10 that is
            // at most 15 rows, re-sorted below and cut back to 10. With count 1, count / 2 is 0,
            // so only logins can appear.
            activities.AddRange(loginAttempts);

            // Get recent security events
            var securityEvents = await _context.SecurityEvents
                .OrderByDescending(se => se.CreatedAt)
                .Take(count / 2)
                .Select(se => new SystemActivityDto
                {
                    Id = se.Id,
                    Timestamp = se.CreatedAt,
                    ActivityType = "Security Event",
                    Message = $"{se.EventType}: {se.Description}",
                    UserId = se.UserId.ToString(),
                    IpAddress = se.IpAddress,
                    Level = se.Severity == "Low" ? "Info" : se.Severity == "Medium" ? "Warning" : "Error"
                })
                .ToListAsync(cancellationToken);
            // Security severity "Low" became Info, "Medium" Warning, and any other text,
            // unexpected values included, Error.
            activities.AddRange(securityEvents);

            // Sort all activities by timestamp and take the requested count
            return activities
                .OrderByDescending(a => a.Timestamp)
                .Take(count)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving recent system activities");
            return new List<SystemActivityDto>();
        }
    }

    /// <summary>
    /// Get recent system activities (alias for GetRecentActivitiesAsync).
    /// </summary>
    public Task<List<SystemActivityDto>> GetRecentActivityAsync(int count = 10, CancellationToken cancellationToken = default)
    {
        return GetRecentActivitiesAsync(count, cancellationToken);
    }

    /// <summary>
    /// Get active system alerts.
    /// </summary>
    public async Task<List<SystemAlertDto>> GetActiveAlertsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Alerts are built fresh on each call with new Guids and IsAcknowledged false, so Ids
            // differ between calls and no acknowledgement carries over.
            var alerts = new List<SystemAlertDto>();

            // Check for high failed login rate
            var failedLoginCount = await _context.LoginAudits
                .Where(la => !la.Success && la.CreatedAt > DateTime.UtcNow.AddHours(-1))
                .CountAsync(cancellationToken);

            // Needs strictly more than 100 failures in the trailing hour of UTC time; exactly 100
            // raises nothing.
            if (failedLoginCount > 100)
            {
                alerts.Add(new SystemAlertDto
                {
                    Id = Guid.NewGuid(),
                    Title = "High Failed Login Rate",
                    Message = $"{failedLoginCount} failed login attempts in the last hour",
                    Severity = "Critical",
                    Timestamp = DateTime.UtcNow,
                    IsAcknowledged = false
                });
            }

            // Check for active user bans
            var activeBanCount = await _context.UserBans
                .Where(ub => ub.IsActive && ub.DeletedAt == null)
                .CountAsync(cancellationToken);

            // Counts bans that are active and not soft-deleted; a single one raises an Info alert.
            if (activeBanCount > 0)
            {
                alerts.Add(new SystemAlertDto
                {
                    Id = Guid.NewGuid(),
                    Title = "Active User Bans",
                    Message = $"{activeBanCount} users currently banned",
                    Severity = "Info",
                    Timestamp = DateTime.UtcNow,
                    IsAcknowledged = false
                });
            }

            // Check for high storage usage (more than 100,000 photos as an indicator)
            var totalUsers = await _context.Users.CountAsync(cancellationToken);
            var totalOrganizations = await _context.Organizations.Where(o => o.DeletedAt == null).CountAsync(cancellationToken);
            var totalPhotos = await _context.Photos.Where(p => p.DeletedAt == null).CountAsync(cancellationToken);

            // Above 100,000 non-deleted photos the alert is Info, above 500,000 it becomes
            // Warning; e.g. 250,000 gives Info, shown with group separators by the N0 format.
            if (totalPhotos > 100000)
            {
                alerts.Add(new SystemAlertDto
                {
                    Id = Guid.NewGuid(),
                    Title = "High Storage Usage",
                    Message = $"Database contains {totalPhotos:N0} photos. Consider implementing data archival.",
                    Severity = totalPhotos > 500000 ? "Warning" : "Info",
                    Timestamp = DateTime.UtcNow,
                    IsAcknowledged = false
                });
            }

            return alerts;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving active system alerts");
            return new List<SystemAlertDto>();
        }
    }

    /// <summary>
    /// Get system health status.
    /// </summary>
    public async Task<SystemHealthDto> GetSystemHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The stopwatch spans all four count queries in sequence, so queryTime is their
            // combined round-trip time, not that of one query.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Test query performance
            var activeUsers = await _context.Users
                .Where(u => u.LastLoginAt > DateTime.UtcNow.AddDays(-30))
                .CountAsync(cancellationToken);

            var totalOrgs = await _context.Organizations
                .Where(o => o.DeletedAt == null)
                .CountAsync(cancellationToken);

            // Today means the current UTC calendar date, compared against the date part of
            // CreatedAt.
            var todayLogins = await _context.LoginAudits
                .Where(la => la.CreatedAt.Date == DateTime.UtcNow.Date)
                .CountAsync(cancellationToken);

            var todaySuccessLogins = await _context.LoginAudits
                .Where(la => la.CreatedAt.Date == DateTime.UtcNow.Date && la.Success)
                .CountAsync(cancellationToken);

            stopwatch.Stop();
            var queryTime = (int)stopwatch.ElapsedMilliseconds;

            // Calculate success rate
            var successRate = todayLogins > 0 ? (todaySuccessLogins / (double)todayLogins) * 100 : 100;
            // successRate is the percentage of today's logins that succeeded, or 100 when there
            // were none; e.g. 189 of 200 gives 94.5, so errorRate is 5.5.
            var errorRate = 100 - successRate;

            // Determine status
            var status = "Healthy";
            // Unhealthy takes precedence; Degraded needs over 2000 ms or a rate below 95, so 190
            // of 200, exactly 95, stays Healthy when the queries were fast.
            if (queryTime > 5000)
                status = "Unhealthy";
            else if (queryTime > 2000 || successRate < 95)
                status = "Degraded";

            // ApiCallsToday carries today's login count, and AverageResponseTime and
            // DatabaseResponseTime both carry the combined query time; the two rates are rounded
            // to two decimals.
            return new SystemHealthDto
            {
                Status = status,
                ActiveUsers = activeUsers,
                TotalOrganizations = totalOrgs,
                DatabaseSizeBytes = 0,
                CpuUsagePercent = 0,
                MemoryUsagePercent = 0,
                LastChecked = DateTime.UtcNow,
                UptimePercent = 99.9,
                ApiCallsToday = todayLogins,
                ApiSuccessRate = Math.Round(successRate, 2),
                AverageResponseTime = queryTime,
                ErrorRate = Math.Round(errorRate, 2),
                DatabaseResponseTime = queryTime
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving system health metrics");
            // Only Status, LastChecked and ErrorRate are set here; every other field keeps its
            // default value.
            return new SystemHealthDto
            {
                Status = "Unhealthy",
                LastChecked = DateTime.UtcNow,
                ErrorRate = 100
            };
        }
    }
}
