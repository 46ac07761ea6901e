/*
 * Polls for photos awaiting AI vision analysis and analyzes a bounded batch of them per run across
 * all organizations. Each run fetches up to MaxBatchSize pending photos, excluding temporary
 * inventory, along with the total backlog count. It then dispatches one AnalyzePhotoCommand per
 * photo, with at most MaxConcurrency in flight behind a SemaphoreSlim. Successes and failures are
 * tallied with Interlocked because the analysis tasks update the shared counts concurrently, and a
 * failing photo is counted without stopping the others. Transient SQL errors end the run quietly
 * so the next interval retries, while other errors and cancellation are rethrown.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Vision;
using NorraTia.Application.Queries.Vision;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job that orchestrates vision photo analysis processing
/// Polls for pending photos and processes them with controlled concurrency
/// This job runs continuously to ensure no photos wait long for analysis
/// </summary>
public class VisionAnalysisOrchestratorJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<VisionAnalysisOrchestratorJob> _logger;
    private readonly Counter<int> _photosProcessed;
    private readonly Counter<int> _photosFailed;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;
    private readonly Histogram<int> _backlogSize;

    /// <summary>
    /// Used as the query limit: with 120 photos pending, one run requests 25 and the rest wait for
    /// later intervals.
    /// </summary>
    private const int MaxBatchSize = 25;      // Max photos per run
    private const int MaxConcurrency = 5;     // Max concurrent AI calls (avoid rate limits)

    public string JobName => "vision-analysis-orchestrator";
    public string? CronExpression => null; // Use interval-based execution, not cron
    public TimeSpan? Interval => TimeSpan.FromMinutes(1); // Run every minute
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Polls for pending photos and processes them with AI vision analysis";

    public VisionAnalysisOrchestratorJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<VisionAnalysisOrchestratorJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;

        // Initialize metrics
        var meter = meterFactory.Create("NorraTia.Jobs");
        _photosProcessed = meter.CreateCounter<int>("vision.orchestrator.photos.processed", "photos", "Photos processed");
        _photosFailed = meter.CreateCounter<int>("vision.orchestrator.photos.failed", "photos", "Photos that failed processing");
        _errors = meter.CreateCounter<int>("vision.orchestrator.errors", "errors", "Orchestrator errors");
        _executionDuration = meter.CreateHistogram<double>("vision.orchestrator.duration", "ms", "Orchestrator duration");
        _backlogSize = meter.CreateHistogram<int>("vision.orchestrator.backlog", "photos", "Total pending photos backlog");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var activity = Activity.Current?.Source.StartActivity("VisionAnalysisOrchestrator", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogDebug("Vision analysis orchestrator started");

            // Query for pending photos
            var pendingQuery = new GetPendingPhotosQuery
            {
                OrganizationId = null, // Process all organizations
                Limit = MaxBatchSize,
                IncludeTempInventory = false // Only real photos
            };

            var result = await _dispatcher.QueryAsync<GetPendingPhotosResult>(pendingQuery, cancellationToken);

            // An empty batch returns before the backlog histogram is recorded, so backlog samples
            // exist only for runs that found work.
            if (result.PendingPhotos.Count == 0)
            {
                _logger.LogDebug("No pending photos found");
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                return;
            }

            _logger.LogInformation("Found {Count} pending photos (total pending: {Total})",
                result.PendingPhotos.Count, result.TotalCount);
            _backlogSize.Record(result.TotalCount);
            activity?.SetTag("pending_photos", result.PendingPhotos.Count);
            activity?.SetTag("total_backlog", result.TotalCount);

            var processedCount = 0;
            var failedCount = 0;

            // Process photos with controlled concurrency using a semaphore
            using var concurrencySemaphore = new SemaphoreSlim(MaxConcurrency);
            // Select is lazy; Task.WhenAll enumerates it and starts all the tasks at once. Each
            // task then waits on the semaphore, so of 25 photos, 5 run and 20 wait for a slot.
            var tasks = result.PendingPhotos.Select(async photo =>
            {
                // If cancellation fires while waiting here, WaitAsync throws before the try, so no
                // Release runs for a slot that was never taken.
                await concurrencySemaphore.WaitAsync(cancellationToken);
                try
                {
                    // Checked after acquiring a slot, so photos queued behind the semaphore stop
                    // once cancellation is requested.
                    cancellationToken.ThrowIfCancellationRequested();

                    var command = new AnalyzePhotoCommand(photo.PhotoId, photo.OrganizationId);
                    var analyzeResult = await _dispatcher.SendAsync<AnalyzePhotoResult>(command, cancellationToken);

                    if (analyzeResult.Success)
                    {
                        // Up to MaxConcurrency tasks update these captured locals at the same
                        // time, so a plain ++ could lose increments.
                        Interlocked.Increment(ref processedCount);
                        _logger.LogDebug("Photo {PhotoId} analyzed - Confidence: {Confidence:P1}",
                            photo.PhotoId, analyzeResult.Confidence);
                    }
                    else
                    {
                        Interlocked.Increment(ref failedCount);
                        _logger.LogWarning("Photo {PhotoId} analysis failed: {Error}",
                            photo.PhotoId, analyzeResult.ErrorMessage);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    throw; // Preserve cancellation
                }
                catch (Exception ex)
                {
                    // Any exception other than cancellation is absorbed per photo, so one failing
                    // analysis faults neither Task.WhenAll nor the other photos.
                    Interlocked.Increment(ref failedCount);
                    _logger.LogError(ex, "Exception analyzing photo {PhotoId}", photo.PhotoId);
                }
                finally
                {
                    // Runs on every path after a successful WaitAsync and hands the slot to the
                    // next waiting photo.
                    concurrencySemaphore.Release();
                }
            });

            // If cancellation propagates from a task, WhenAll throws and the counters below are
            // skipped, so that run's successes are not exported.
            await Task.WhenAll(tasks);

            _photosProcessed.Add(processedCount);
            _photosFailed.Add(failedCount);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);

            // Remaining subtracts only successes from the pre-run total. With TotalCount 120 and
            // 22 of 25 photos succeeding, it logs 98, which still includes the 3 failures.
            _logger.LogInformation(
                "Vision analysis orchestrator completed: Processed={Processed}, Failed={Failed}, Remaining={Remaining}",
                processedCount, failedCount, result.TotalCount - processedCount);

            // Log warning if backlog is growing
            if (result.TotalCount > 500)
            {
                // TotalCount here is the backlog as measured before this run's work.
                _logger.LogWarning("Large backlog detected: {Total} total pending photos", result.TotalCount);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Vision analysis orchestrator cancelled");
            throw;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // The error counter and the Error status are set before the transient check, so
            // transient failures still appear in metrics and traces.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);

            // Transient SQL failures self-heal on the next tick. Log at Warning
            // rather than Error and don't rethrow.
            if (TransientSqlDetector.IsTransient(ex))
            {
                _logger.LogWarning(
                    "Vision analysis orchestrator hit transient SQL error (will retry next cycle): {Message}",
                    ex.Message);
                // Returning instead of throwing lets this run end normally.
                return;
            }

            _logger.LogError(ex, "Fatal error in vision analysis orchestrator");
            throw;
        }
    }
}
