/*
 * Records each HTTP request both as a row in the tenant database and as Application Insights
 * request telemetry, then reads those rows back to compute averages, percentile statistics and a
 * ranking of slow endpoints. Every query keeps only rows inside a timestamp window whose DeletedAt
 * is null. Each public method catches any exception, logs it and returns a neutral value (zero, a
 * bare stats object or an empty list), so callers never see a failure. GetStatsAsync loads and
 * sorts durations in memory so that GetPercentile can pick ranks by index.
 */
using Azure.Monitor.Query;
using Azure.Monitor.Query.Models;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Infrastructure.Services;

public class PerformanceMetricsService : IPerformanceMetricsService
{
    private readonly TenantDbContext _context;
    private readonly TelemetryClient _telemetry;
    private readonly ILogger<PerformanceMetricsService> _logger;

    public PerformanceMetricsService(
        TenantDbContext context,
        TelemetryClient telemetry,
        ILogger<PerformanceMetricsService> logger)
    {
        _context = context;
        _telemetry = telemetry;
        _logger = logger;
    }

    public async Task RecordRequestAsync(
        string path,
        string method,
        int statusCode,
        long durationMs,
        string? userId = null,
        Guid? organizationId = null,
        string? userAgent = null,
        string? ipAddress = null,
        CancellationToken cancellationToken = default)
    {
        // The database save runs first, so if it throws, TrackRequest is skipped and the failure
        // is only logged.
        try
        {
            // Track in database
            var metric = RequestMetrics.Create(path, method, statusCode, durationMs, userId, organizationId, userAgent, ipAddress);
            _context.RequestMetrics.Add(metric);
            await _context.SaveChangesAsync(cancellationToken);

            // Track in Azure Monitor
            var telemetry = new RequestTelemetry
            {
                Name = $"{method} {path}",
                Duration = TimeSpan.FromMilliseconds(durationMs),
                ResponseCode = statusCode.ToString(),
                Success = statusCode < 400,
                Timestamp = DateTimeOffset.UtcNow
            };

            // Optional properties are attached only when supplied; ipAddress is written to the
            // database row but not to the telemetry.
            if (userId != null)
                telemetry.Properties["UserId"] = userId;
            if (organizationId.HasValue)
                telemetry.Properties["OrganizationId"] = organizationId.ToString();
            if (userAgent != null)
                telemetry.Properties["UserAgent"] = userAgent;

            _telemetry.TrackRequest(telemetry);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording request metrics for {Method} {Path}", method, path);
        }
    }

    public async Task<double> GetAverageResponseTimeAsync(CancellationToken cancellationToken = default)
    {
        // The window runs from midnight UTC of the current day up to now, so the result covers
        // today so far.
        var from = DateTime.UtcNow.Date;
        var to = DateTime.UtcNow;
        return await GetAverageResponseTimeAsync(from, to, cancellationToken);
    }

    public async Task<double> GetAverageResponseTimeAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        try
        {
            // Averaging an empty sequence of non-nullable values throws in EF Core, so a window
            // with no rows reaches the catch and returns 0.
            return await _context.RequestMetrics
                .Where(r => r.Timestamp >= from && r.Timestamp <= to && r.DeletedAt == null)
                .AverageAsync(r => (double)r.DurationMs, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error calculating average response time");
            return 0;
        }
    }

    public async Task<PerformanceStats> GetStatsAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        try
        {
            var requests = await _context.RequestMetrics
                .Where(r => r.Timestamp >= from && r.Timestamp <= to && r.DeletedAt == null)
                .Select(r => new { r.DurationMs, r.StatusCode, r.Method })
                .ToListAsync(cancellationToken);

            // With no rows the average, percentiles, min and max keep their defaults, and this
            // return also keeps First and Last from throwing on an empty list.
            if (!requests.Any())
            {
                return new PerformanceStats
                {
                    From = from,
                    To = to,
                    TotalRequests = 0
                };
            }

            // Ascending order lets First and Last serve as min and max, and GetPercentile relies
            // on it to index by rank.
            var durations = requests.Select(r => r.DurationMs).OrderBy(d => d).ToList();

            return new PerformanceStats
            {
                From = from,
                To = to,
                TotalRequests = requests.Count,
                AverageResponseTime = requests.Average(r => r.DurationMs),
                MedianResponseTime = GetPercentile(durations, 50),
                P95ResponseTime = GetPercentile(durations, 95),
                P99ResponseTime = GetPercentile(durations, 99),
                MinResponseTime = durations.First(),
                MaxResponseTime = durations.Last(),
                StatusCodeDistribution = requests.GroupBy(r => r.StatusCode).ToDictionary(g => g.Key, g => g.Count()),
                MethodDistribution = requests.GroupBy(r => r.Method).ToDictionary(g => g.Key, g => g.Count())
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting performance stats");
            return new PerformanceStats { From = from, To = to };
        }
    }

    public async Task<List<EndpointPerformance>> GetSlowestEndpointsAsync(int limit = 10, DateTime? since = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // With no since value the window is the last seven days, and there is no upper bound.
            var cutoff = since ?? DateTime.UtcNow.AddDays(-7);
            // Rows are grouped by path and method together. ErrorRate is the percentage of
            // responses with status 400 or above, so 3 errors out of 12 requests give 25.0. Groups
            // are ordered by average duration before limit is applied.
            return await _context.RequestMetrics
                .Where(r => r.Timestamp >= cutoff && r.DeletedAt == null)
                .GroupBy(r => new { r.Path, r.Method })
                .Select(g => new EndpointPerformance
                {
                    Path = g.Key.Path,
                    Method = g.Key.Method,
                    RequestCount = g.LongCount(),
                    AverageResponseTime = g.Average(r => r.DurationMs),
                    MaxResponseTime = g.Max(r => r.DurationMs),
                    ErrorRate = g.Count(r => r.StatusCode >= 400) * 100.0 / g.Count()
                })
                .OrderByDescending(e => e.AverageResponseTime)
                .Take(limit)
                .ToListAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting slowest endpoints");
            return new List<EndpointPerformance>();
        }
    }

    private long GetPercentile(List<long> sortedValues, int percentile)
    {
        // GetStatsAsync never passes an empty list, but the guard keeps the indexing below from
        // failing.
        if (!sortedValues.Any()) return 0;

        // This is a nearest-rank percentile. For example, with 20 values at 95, ceil(20 * 95 /
        // 100.0) is 19, and subtracting 1 gives index 18, the 19th smallest value.
        var index = (int)Math.Ceiling(sortedValues.Count * percentile / 100.0) - 1;
        // Clamping keeps the index in range. For example, a percentile of 0 gives -1 before this
        // line, which becomes index 0.
        index = Math.Max(0, Math.Min(index, sortedValues.Count - 1));
        return sortedValues[index];
    }
}
