/*
 * Runs a periodic housekeeping pass over batch catalog jobs and items. ExecuteAsync counts the
 * backlog of items waiting for analysis and records it as a metric. It then calls
 * CheckAndCompleteJobsAsync, which cancels empty jobs left in Uploading, retries or fails items
 * stuck in Analyzing, and completes Processing jobs that have nothing left to do. All changes go
 * through the injected db context and are written by its SaveChangesAsync calls. Transient SQL
 * errors are logged and swallowed so the next run tries again, while other errors propagate.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Housekeeping job - records backlog metrics, recovers stale items and completes drained jobs.
/// Runs every 2 minutes to catch:
/// - Uploading jobs that never received any items within 24 hours (abandoned)
/// - Items stuck in Analyzing for more than 30 minutes
/// - Jobs where all items are done but the job is still marked as processing
/// </summary>
public class BatchCatalogOrchestratorJob : IScheduledJob
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<BatchCatalogOrchestratorJob> _logger;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;
    private readonly Histogram<int> _backlogSize;

    public string JobName => "batch-catalog-orchestrator";
    public string? CronExpression => null;
    public TimeSpan? Interval => TimeSpan.FromMinutes(2);
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(5);
    public bool IsEnabled => true;
    public string Description => "Housekeeping: backlog metrics, stale item recovery, and job completion checks";

    public BatchCatalogOrchestratorJob(
        IApplicationDbContext dbContext,
        IMeterFactory meterFactory,
        ILogger<BatchCatalogOrchestratorJob> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
        // The error counter and both histograms are created on the one "NorraTia.Jobs" meter from
        // the injected factory.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _errors = meter.CreateCounter<int>("batch_catalog.orchestrator.errors", unit: "errors", description: "Orchestrator errors");
        _executionDuration = meter.CreateHistogram<double>("batch_catalog.orchestrator.duration", unit: "ms", description: "Orchestrator duration");
        _backlogSize = meter.CreateHistogram<int>("batch_catalog.orchestrator.backlog", unit: "items", description: "Total pending items backlog");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The span is started from the source of the activity that is already current. With no
        // ambient activity, scope is null, which is why every later scope call uses ?.
        using var scope = System.Diagnostics.Activity.Current?.Source.StartActivity("BatchCatalogOrchestrator");
        var sw = Stopwatch.StartNew();
        _logger.LogDebug("Batch catalog orchestrator started (housekeeping)");

        try
        {
            // Count total backlog for metrics
            var totalBacklog = await _dbContext.BatchCatalogItems
                .IgnoreQueryFilters()
                .CountAsync(i => i.DeletedAt == null && i.PhotoId.HasValue && (i.Status == BatchCatalogItemStatus.Uploaded || i.Status == BatchCatalogItemStatus.Pending), cancellationToken);
            // Query filters are ignored, so soft-deleted rows are excluded by hand. Only items
            // with a photo in Uploaded or Pending are counted, so Analyzing items are left out of
            // this figure.
            _backlogSize.Record(totalBacklog);
            scope?.SetTag("total_backlog", totalBacklog);

            if (totalBacklog > 0)
            {
                _logger.LogInformation("Batch catalog backlog: {Total} pending items", totalBacklog);
            }

            // Alert on large backlog
            if (totalBacklog > 500)
            {
                // The threshold is strict: 500 items logs only the information line, while 501
                // also logs this warning.
                _logger.LogWarning("Large backlog detected: {Total} total pending batch catalog items",
                    totalBacklog);
            }

            await CheckAndCompleteJobsAsync(cancellationToken);

            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            scope?.SetStatus(ActivityStatusCode.Ok);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through this token lands here. An
            // OperationCanceledException raised any other way matches neither catch clause and
            // propagates with no duration recorded.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Batch catalog orchestrator cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            scope?.SetStatus(ActivityStatusCode.Error, ex.Message);

            // The error counter and duration are recorded before this check, so a swallowed
            // transient failure still shows in metrics. The return then ends the run without an
            // exception.
            if (TransientSqlDetector.IsTransient(ex))
            {
                // Transient Azure SQL error - let the next scheduled cycle retry.
                _logger.LogWarning(
                    "Batch catalog orchestrator hit transient SQL error (will retry next cycle): {Message}",
                    ex.Message);
                return;
            }

            _logger.LogError(ex, "Fatal error in batch catalog orchestrator");
            throw;
        }
    }

    /// <summary>
    /// Cancellations and retries are only tracked in memory until SaveChangesAsync runs. The save
    /// after stuck-item recovery comes before the drain counts, which query the database. A job
    /// whose last Analyzing item was just failed or reset is therefore counted correctly in the
    /// same run.
    /// </summary>
    private async Task CheckAndCompleteJobsAsync(CancellationToken cancellationToken)
    {
        // 1. Auto-cancel stale empty jobs (Uploading with 0 items for >24h) — these are
        //    abandoned browser sessions where the user left without uploading anything.
        var staleThreshold = DateTime.UtcNow.AddHours(-24);
        // The thresholds come from UtcNow, so CreatedAt here and AnalysisStartedAt below are
        // compared as UTC values.
        var staleEmptyJobs = await _dbContext.BatchCatalogJobs
            .IgnoreQueryFilters()
            .Where(j => j.DeletedAt == null
                && j.Status == BatchCatalogStatus.Uploading
                && j.TotalItems == 0
                && j.CreatedAt < staleThreshold)
            .ToListAsync(cancellationToken);

        foreach (var staleJob in staleEmptyJobs)
        {
            // Cancel only changes the tracked entity. It is written by the save after stuck-item
            // recovery when there were stuck items, and otherwise by the final save.
            staleJob.Cancel("Auto-cancelled: stale empty job (no items uploaded within 24 hours)");
            _logger.LogInformation(
                "Auto-cancelled stale empty batch job {JobId} for organization {OrgId} (created {CreatedAt})",
                staleJob.Id, staleJob.OrganizationId, staleJob.CreatedAt);
        }

        // 2. Recover items stuck in Analyzing for >30 minutes.
        //    First retry up to 3 times by resetting to Uploaded; after 3 retries,
        //    mark Failed to surface the real error in the UI.
        var staleAnalyzingThreshold = DateTime.UtcNow.AddMinutes(-30);
        // AnalysisCompletedAt must also be unset, so an item that finished analysis but still
        // shows Analyzing is not touched.
        var stuckItems = await _dbContext.BatchCatalogItems
            .IgnoreQueryFilters()
            .Where(i => i.DeletedAt == null
                && i.Status == BatchCatalogItemStatus.Analyzing
                && i.AnalysisStartedAt < staleAnalyzingThreshold
                && i.AnalysisCompletedAt == null)
            .ToListAsync(cancellationToken);

        foreach (var item in stuckItems)
        {
            // Items with RetryCount 0, 1 or 2 are reset, so an item gets three resets. On its
            // fourth stall, with RetryCount at 3, it is marked Failed. The log reads the count
            // after the increment, so the first retry shows as 1/3.
            if (item.RetryCount < 3)
            {
                item.IncrementRetry();
                _logger.LogWarning(
                    "Recovered stale Analyzing item {ItemId} (stuck since {StartedAt}, retry {Retry}/3) - reset to Uploaded for reprocessing",
                    item.Id, item.AnalysisStartedAt, item.RetryCount);
            }
            else
            {
                item.MarkFailed("Auto-failed: stuck in Analyzing for >30 minutes after 3 retries (likely Azure OpenAI timeout or process recycle)");
                _logger.LogWarning(
                    "Auto-failed stale Analyzing item {ItemId} (stuck since {StartedAt}, exhausted {Retry} retries)",
                    item.Id, item.AnalysisStartedAt, item.RetryCount);
            }
        }

        if (stuckItems.Count > 0)
        {
            // This save only runs when items changed, and any stale-job cancellations are written
            // with it.
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Recovered {Count} stale Analyzing items", stuckItems.Count);
        }

        // 3. Complete drained jobs (0 pending + 0 uploaded + 0 analyzing)
        var activeJobs = await _dbContext.BatchCatalogJobs
            .IgnoreQueryFilters()
            .Where(j => j.DeletedAt == null &&
                       j.Status == BatchCatalogStatus.Processing)
            .ToListAsync(cancellationToken);

        foreach (var job in activeJobs)
        {
            // One count query runs per Processing job. Unlike the backlog metric, this count
            // includes Analyzing items and does not require a photo.
            var pendingCount = await _dbContext.BatchCatalogItems
                .IgnoreQueryFilters()
                .CountAsync(i =>
                    i.BatchCatalogJobId == job.Id &&
                    i.DeletedAt == null &&
                    (i.Status == BatchCatalogItemStatus.Uploaded ||
                     i.Status == BatchCatalogItemStatus.Analyzing ||
                     i.Status == BatchCatalogItemStatus.Pending),
                    cancellationToken);

            // A Processing job with no items at all also counts zero here and is completed.
            if (pendingCount == 0)
            {
                job.MarkCompleted();
                _logger.LogInformation(
                    "Marked batch catalog job {JobId} as completed. Processed: {Processed}, Failed: {Failed}",
                    job.Id, job.ProcessedItems, job.FailedItems);
            }
        }

        // This save always runs, to write completions and any cancellations not already saved
        // above.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
