/*
 * Backfills missing photo thumbnails. It sends BackfillPhotoThumbnailsCommand through the
 * dispatcher repeatedly, each call covering up to BatchSize photos, with at most MaxBatchesPerRun
 * calls per run. Per-batch counts are summed in locals and pushed to the metric counters only
 * after the loop ends, followed by one summary log line. The loop stops early when a batch fails,
 * when the handler reports nothing remaining, or when a batch processes no photos. Photos left
 * past the cap wait for the next run.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Photos;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Job to generate thumbnails for photos that don't have them.
/// Runs daily (off-peak hours) in fixed-size batches.
/// </summary>
public class ThumbnailBackfillJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<ThumbnailBackfillJob> _logger;
    private readonly Counter<int> _thumbnailsGenerated;
    private readonly Counter<int> _photosProcessed;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    private const int BatchSize = 50;
    private const int MaxBatchesPerRun = 10; // Max 500 photos per run

    public ThumbnailBackfillJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<ThumbnailBackfillJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        var meter = meterFactory.Create("NorraTia.Jobs");
        _thumbnailsGenerated = meter.CreateCounter<int>(
            "thumbnails.generated",
            unit: "thumbnails",
            description: "Thumbnails generated");
        _photosProcessed = meter.CreateCounter<int>(
            "thumbnails.photos.processed",
            unit: "photos",
            description: "Photos processed for thumbnails");
        _errors = meter.CreateCounter<int>(
            "thumbnails.errors",
            unit: "errors",
            description: "Thumbnail generation errors");
        _executionDuration = meter.CreateHistogram<double>(
            "thumbnails.backfill.duration",
            unit: "ms",
            description: "Thumbnail backfill duration");
    }

    public string JobName => "thumbnail-backfill";
    public string CronExpression => "0 4 * * *"; // Daily at 4:00 AM UTC (off-peak)
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Daily thumbnail backfill for photos missing thumbnails";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var activity = Activity.Current?.Source.StartActivity("ThumbnailBackfill");
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Thumbnail backfill job started");

            int totalProcessed = 0;
            int totalGenerated = 0;
            int totalErrors = 0;
            int batchesRun = 0;

            // Example with 120 photos missing thumbnails: batch 1 processes 50 with 70 remaining,
            // batch 2 processes 50 with 20 remaining, and batch 3 processes 20 with 0 remaining,
            // so the loop stops with batchesRun at 3. With 800 missing, it stops after 10 batches
            // and 500 photos.
            while (batchesRun < MaxBatchesPerRun)
            {
                var command = new BackfillPhotoThumbnailsCommand
                {
                    BatchSize = BatchSize
                };

                var result = await _dispatcher.SendAsync(command, cancellationToken);

                // A failed batch ends the loop without throwing. Totals from the earlier batches
                // are still recorded, and the run still ends with an Ok status.
                if (!result.Success)
                {
                    // batchesRun counts only successful batches, so batchesRun + 1 is the number
                    // of the batch that just failed.
                    _logger.LogWarning("Batch {Batch} failed: {Error}", batchesRun + 1, result.ErrorMessage);
                    break;
                }

                totalProcessed += result.PhotosProcessed;
                totalGenerated += result.ThumbnailsGenerated;
                totalErrors += result.Errors;
                batchesRun++;

                _logger.LogInformation(
                    "Batch {Batch}: Processed={Processed}, Generated={Generated}, Errors={Errors}, Remaining={Remaining}",
                    batchesRun, result.PhotosProcessed, result.ThumbnailsGenerated, result.Errors, result.RemainingPhotos);

                // Stop if no more photos remain OR no photos were processed
                if (result.RemainingPhotos == 0 || result.PhotosProcessed == 0)
                {
                    // Stopping on PhotosProcessed == 0 as well keeps the loop from using up all
                    // ten calls on batches that make no progress. Both conditions produce this
                    // same message.
                    _logger.LogInformation("No more photos need thumbnails");
                    break;
                }
            }

            // The totals reach the counters only here. A cancellation or exception during the loop
            // therefore skips them, even for batches that had already completed.
            _thumbnailsGenerated.Add(totalGenerated);
            _photosProcessed.Add(totalProcessed);
            _errors.Add(totalErrors);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation(
                "Thumbnail backfill completed: Processed={Processed}, Generated={Generated}, Errors={Errors}, Batches={Batches}",
                totalProcessed, totalGenerated, totalErrors, batchesRun);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Matches only when this job's token was cancelled. The duration is recorded without
            // an error count, and the cancellation is rethrown.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Thumbnail backfill job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Counts the whole run as one error, on top of nothing from the batch totals, since
            // those were never added. It then marks the span as failed, logs the exception and
            // rethrows it.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in thumbnail backfill job");
            throw;
        }
    }
}
