using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Metrics;

/// <summary>
/// Handler for capturing dashboard metrics snapshots.
/// Aggregates vision analysis metrics per organization and stores them as historical snapshots.
/// </summary>
public class CaptureDashboardMetricsCommandHandler : ICommandHandler<CaptureDashboardMetricsCommand, CaptureDashboardMetricsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CaptureDashboardMetricsCommandHandler> _logger;

    public CaptureDashboardMetricsCommandHandler(
        IApplicationDbContext context,
        ILogger<CaptureDashboardMetricsCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CaptureDashboardMetricsResult> HandleAsync(
        CaptureDashboardMetricsCommand command,
        CancellationToken cancellationToken = default)
    {
        // Success starts true and is only cleared in the catch block.
        var result = new CaptureDashboardMetricsResult { Success = true };

        try
        {
            _logger.LogInformation("Starting dashboard metrics snapshot capture");

            // One capture instant anchors both windows and stamps every snapshot, so all rows from
            // a run share the same CapturedAtUtc and the same cut-offs. At 12:00 UTC the 24h
            // window starts 12:00 the day before and the 7d window seven days earlier.
            var capturedAt = DateTime.UtcNow;
            var since24h = capturedAt.AddHours(-24);
            var since7d = capturedAt.AddDays(-7);

            // Get all active organizations (not soft-deleted)
            var organizations = await _context.Organizations
                .IgnoreQueryFilters()
                .Where(o => o.DeletedAt == null)
                .Select(o => o.Id)
                .ToListAsync(cancellationToken);

            _logger.LogInformation("Processing metrics for {Count} organizations", organizations.Count);
            // Every organization returned here gets one snapshot, so this also equals the snapshot
            // count on a successful run.
            result.OrganizationsProcessed = organizations.Count;

            // Single query to fetch response times for ALL organizations (last 24 hours)
            // This reduces N+1 queries by fetching all RollingStock with analysis in one round-trip
            var responseTimes = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r =>
                    r.LastAnalyzedAt != null &&
                    r.LastAnalyzedAt >= since24h &&
                    r.CreatedAt <= r.LastAnalyzedAt &&
                    r.DeletedAt == null)
                .Select(r => new
                {
                    r.OrganizationId,
                    r.CreatedAt,
                    AnalyzedAt = r.LastAnalyzedAt!.Value
                })
                .ToListAsync(cancellationToken);

            // Group in memory by OrganizationId
            var responseByOrg = responseTimes
                .GroupBy(r => r.OrganizationId)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        // Calculate response times in memory
                        var responseSeconds = g
                            .Select(r => (r.AnalyzedAt - r.CreatedAt).TotalSeconds)
                            .Where(s => s >= 0) // Filter out invalid negative durations
                            .ToList();

                        // An organization with analyzed rows but no non-negative duration gets
                        // null average and maximum rather than zero, so "no data" stays distinct
                        // from "instant".
                        if (responseSeconds.Count == 0)
                            return new { AvgSeconds = (double?)null, MaxSeconds = (double?)null };

                        return new
                        {
                            AvgSeconds = (double?)responseSeconds.Average(),
                            MaxSeconds = (double?)responseSeconds.Max()
                        };
                    });

            // Single query to fetch analyzed counts per organization (last 7 days)
            var successCounts = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r =>
                    r.LastAnalyzedAt != null &&
                    r.LastAnalyzedAt >= since7d &&
                    r.DeletedAt == null)
                .GroupBy(r => r.OrganizationId)
                .Select(g => new { OrgId = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            // Convert to dictionary for fast lookup
            var successCountsByOrg = successCounts.ToDictionary(s => s.OrgId, s => s.Count);

            // Single query to fetch failed vision analyses per organization (last 7 days, by CreatedAt)
            var failureCounts = await _context.VisionAnalysisLogs
                .IgnoreQueryFilters()
                .Where(v =>
                    v.Success == false &&
                    v.CreatedAt >= since7d)
                .GroupBy(v => v.OrganizationId)
                .Select(g => new { OrgId = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            // Convert to dictionary for fast lookup
            var failureCountsByOrg = failureCounts.ToDictionary(f => f.OrgId, f => f.Count);

            // Create snapshots for each organization (with safe defaults for orgs with no data)
            foreach (var orgId in organizations)
            {
                // Safe lookups - default to 0/null if org has no data for this period
                responseByOrg.TryGetValue(orgId, out var response);
                // TryGetValue leaves the int at 0 when the organization had no rows in the window,
                // so inactive organizations still get a snapshot with zero counts.
                successCountsByOrg.TryGetValue(orgId, out var successCount);
                failureCountsByOrg.TryGetValue(orgId, out var failureCount);

                // The success count is rolling stock whose latest analysis fell in the last 7
                // days, while failures count log entries by creation time, so the two figures are
                // not drawn from the same rows.
                var snapshot = new DashboardMetricsSnapshot
                {
                    OrganizationId = orgId,
                    CapturedAtUtc = capturedAt,
                    AvgVisionProcessingSeconds24h = response?.AvgSeconds,
                    MaxVisionProcessingSeconds24h = response?.MaxSeconds,
                    VisionFailures7d = failureCount,
                    VisionSuccess7d = successCount
                };

                // Add only tracks the snapshot; nothing reaches the database until the single save
                // below.
                _context.DashboardMetricsSnapshots.Add(snapshot);
                result.SnapshotsCreated++;
            }

            // One SaveChangesAsync for every snapshot, so a failure stores none of them, yet
            // SnapshotsCreated keeps the count already reached before the exception.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Dashboard metrics capture completed: {Snapshots} snapshots created, {Errors} errors",
                result.SnapshotsCreated,
                result.OrganizationsWithErrors);

            // OrganizationsWithErrors is never incremented in this method, so it stays 0 here.
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error capturing dashboard metrics");
            // Any exception, including cancellation, ends the whole run and is reported through
            // the result instead of propagating to the caller.
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }
}
