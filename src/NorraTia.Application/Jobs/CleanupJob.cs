/*
 * Runs four cleanup commands through the dispatcher in a fixed order: deleted photos, expired
 * listings, orphaned files under "photos/", then old maintenance logs. Each step catches and logs
 * its own exceptions and failed results, so one failing step does not stop the steps after it.
 * Counts from successful results go to the matching counters. ExecuteAsync records the total
 * duration on the success, cancellation and error paths.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using NorraTia.Application.Commands.Cleanup;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job executing daily database cleanup operations.
/// Performs cleanup of soft-deleted photos, expired listings, orphaned files, and old maintenance logs.
/// </summary>
public class CleanupJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<CleanupJob> _logger;
    /// <summary>
    /// These counters grow only by the counts a command reports on a successful result. A step that
    /// fails or throws adds nothing to them.
    /// </summary>
    private readonly Counter<int> _photosDeleted;
    private readonly Counter<int> _listingsExpired;
    private readonly Counter<int> _orphanedFilesDeleted;
    private readonly Counter<int> _logsDeleted;
    /// <summary>
    /// Incremented only in ExecuteAsync's general catch. Step-level failures are handled inside
    /// each step and never reach it.
    /// </summary>
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public CleanupJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<CleanupJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // All six instruments come from one meter named "NorraTia.Jobs" and are created once per
        // job instance.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _photosDeleted = meter.CreateCounter<int>("cleanup.photos.deleted", "photos", "Soft-deleted photos removed");
        _listingsExpired = meter.CreateCounter<int>("cleanup.listings.expired", "listings", "Marketplace listings expired");
        _orphanedFilesDeleted = meter.CreateCounter<int>("cleanup.files.orphaned", "files", "Orphaned files deleted");
        _logsDeleted = meter.CreateCounter<int>("cleanup.logs.deleted", "logs", "Old maintenance logs deleted");
        _errors = meter.CreateCounter<int>("cleanup.errors", "errors", "Cleanup job errors");
        _executionDuration = meter.CreateHistogram<double>("cleanup.duration", "ms", "Cleanup job execution duration");
    }
    public string JobName => "cleanup";
    public string? CronExpression => "0 3 * * *"; // Daily at 3 AM
    /// <summary>
    /// Null because the schedule comes from CronExpression.
    /// </summary>
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(60);
    public bool IsEnabled => true;
    public string? Description => "Daily cleanup: soft-deleted photos, expired listings, orphaned files, old maintenance logs";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Starts a child activity from the source of the ambient activity. With no ambient
        // activity this is null, and every activity?. call below does nothing.
        using var activity = Activity.Current?.Source.StartActivity("DailyCleanup", ActivityKind.Internal);

        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Daily cleanup job started");

        try
        {
            // The steps are awaited one after another, never in parallel, and all get the same
            // token.
            await CleanupDeletedPhotosAsync(cancellationToken);
            await CleanupExpiredListingsAsync(cancellationToken);
            await CleanupOrphanedFilesAsync(cancellationToken);
            await CleanupOldMaintenanceLogsAsync(cancellationToken);

            // Measured after all four steps, so the value covers the whole run, including steps
            // that failed inside.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation("Daily cleanup job completed in {Duration}ms",
                sw.Elapsed.TotalMilliseconds);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when the job's own token was cancelled. The duration is still recorded,
            // the error counter is left alone, and the exception is rethrown so the caller sees
            // the cancellation.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Cleanup job cancelled");
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception counts one error, marks the activity as failed with the message,
            // and is rethrown after the duration is recorded.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in cleanup job");
            throw;
        }
    }

    /// <summary>
    /// Clean up soft-deleted photos after retention period (30 days).
    /// </summary>
    private async Task CleanupDeletedPhotosAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Passes a 30-day retention to the handler. Which photos count as past it is decided
            // by the handler.
            var command = new CleanupDeletedPhotosCommand
            {
                RetentionDays = 30
            };

            var result = await _dispatcher.SendAsync(command, cancellationToken);

            // On a failed result only a warning is written. The counter is not touched and the job
            // moves on.
            if (result.Success)
            {
                // Only successful deletions are counted. PhotosWithStorageErrors appears in the
                // log but in no metric.
                _photosDeleted.Add(result.PhotosDeleted);
                _logger.LogInformation("Deleted {Count} photos, {Errors} storage errors",
                    result.PhotosDeleted, result.PhotosWithStorageErrors);
            }
            else
            {
                _logger.LogWarning("Photo cleanup failed: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // Swallowed here, so the listing, file and log steps still run.
            _logger.LogError(ex, "Error cleaning up deleted photos");
        }
    }

    /// <summary>
    /// Expire marketplace listings past their expiration date.
    /// </summary>
    private async Task CleanupExpiredListingsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Takes no parameters, so what counts as expired is decided by the handler.
            var command = new CleanupExpiredListingsCommand();
            var result = await _dispatcher.SendAsync(command, cancellationToken);

            if (result.Success)
            {
                _listingsExpired.Add(result.ListingsExpired);
                _logger.LogInformation("Expired {Count} marketplace listings", result.ListingsExpired);
            }
            else
            {
                _logger.LogWarning("Listing cleanup failed: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up expired listings");
        }
    }

    /// <summary>
    /// Delete orphaned files from storage under the photos prefix.
    /// </summary>
    private async Task CleanupOrphanedFilesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Limits the orphan scan to storage paths starting with "photos/".
            var command = new CleanupOrphanedFilesCommand
            {
                PathPrefix = "photos/"
            };

            var result = await _dispatcher.SendAsync(command, cancellationToken);

            if (result.Success)
            {
                // As with photos, FilesWithErrors is only logged and is not counted.
                _orphanedFilesDeleted.Add(result.FilesDeleted);
                _logger.LogInformation("Deleted {Count} orphaned files, {Errors} errors",
                    result.FilesDeleted, result.FilesWithErrors);
            }
            else
            {
                _logger.LogWarning("Orphaned files cleanup failed: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // Swallowed, so the maintenance log step still runs.
            _logger.LogError(ex, "Error cleaning up orphaned files");
        }
    }

    /// <summary>
    /// Delete old maintenance logs (older than 2 years).
    /// </summary>
    private async Task CleanupOldMaintenanceLogsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Passes a retention of 2 years to the handler.
            var command = new CleanupOldMaintenanceLogsCommand
            {
                RetentionYears = 2
            };

            var result = await _dispatcher.SendAsync(command, cancellationToken);

            if (result.Success)
            {
                _logsDeleted.Add(result.LogsDeleted);
                _logger.LogInformation("Deleted {Count} old maintenance logs", result.LogsDeleted);
            }
            else
            {
                _logger.LogWarning("Maintenance log cleanup failed: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // Last step. A swallowed error here still lets ExecuteAsync record the duration and
            // report success.
            _logger.LogError(ex, "Error cleaning up old maintenance logs");
        }
    }
}
