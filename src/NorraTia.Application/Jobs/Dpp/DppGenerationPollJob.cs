/*
 * Polls an external generation provider for each locally stored generation job still in the
 * Processing state, then moves the job to completed or failed, or raises its progress, based on
 * the provider's answer. ExecuteAsync loads the jobs and asks the video service for each job's
 * status. When a job has finished with an output, ExecuteAsync hands off to
 * HandleCompletedJobAsync, which downloads the output, uploads it to asset storage and records a
 * result linked to the new asset. All entity changes stay in the shared database context until one
 * save after the loop.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Jobs.Dpp;

/// <summary>
/// Hosted job that polls for async AI generation job completions.
/// Checks processing generation jobs, retrieves the generated images/videos,
/// uploads them to asset storage, and updates local records.
/// </summary>
/// <remarks>
/// Polling interval: 2 minutes.
/// </remarks>
public class DppGenerationPollJob : IScheduledJob
{
    private readonly IApplicationDbContext _dbContext;
    private readonly IDppVideoGenerationService _videoService;
    private readonly IDppAssetStorageService _assetStorage;
    private readonly ILogger<DppGenerationPollJob> _logger;

    // Metrics
    private readonly Counter<int> _jobsCompleted;
    /// <summary>
    /// _jobsCompleted gets a single add per run with the batch total, _jobsFailed one add per
    /// failed job, and _pollErrors one per caught per-job or fatal exception.
    /// </summary>
    private readonly Counter<int> _jobsFailed;
    private readonly Counter<int> _pollErrors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "dpp-generation-poll";
    public string? CronExpression => null; // Uses interval instead
    public TimeSpan? Interval => TimeSpan.FromMinutes(2);
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(5);
    public bool IsEnabled => true;
    public string Description => "Polls for async AI generation job completions";

    public DppGenerationPollJob(
        IApplicationDbContext dbContext,
        IDppVideoGenerationService videoService,
        IDppAssetStorageService assetStorage,
        IMeterFactory meterFactory,
        ILogger<DppGenerationPollJob> logger)
    {
        _dbContext = dbContext;
        _videoService = videoService;
        _assetStorage = assetStorage;
        _logger = logger;

        var meter = meterFactory.Create("NorraTia.Jobs.Dpp");
        _jobsCompleted = meter.CreateCounter<int>("dpp.generation.jobs.completed", "jobs", "Number of AI generation jobs completed");
        _jobsFailed = meter.CreateCounter<int>("dpp.generation.jobs.failed", "jobs", "Number of AI generation jobs that failed");
        _pollErrors = meter.CreateCounter<int>("dpp.generation.poll.errors", "errors", "Number of generation poll errors");
        _executionDuration = meter.CreateHistogram<double>("dpp.generation.poll.duration", "ms", "Generation poll job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // A child activity starts only when an ambient activity exists; otherwise activity is null
        // and every later activity?. call does nothing.
        using var activity = Activity.Current?.Source.StartActivity("DppGenerationPoll", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting DPP generation poll job");

            // Find all processing jobs
            var pendingJobs = await _dbContext.DppGenerationJobs
                .Include(j => j.Results)
                .Where(j => j.Status == DppGenerationStatus.Processing)
                .ToListAsync(cancellationToken);

            // Only jobs stored as Processing are loaded, with their Results, so completed or
            // failed jobs are never polled again.
            _logger.LogInformation("Found {Count} generation jobs to poll", pendingJobs.Count);

            int completed = 0;
            int failed = 0;

            foreach (var job in pendingJobs)
            {
                // Throwing here skips the final save, so status changes already made in this run
                // are not saved by it.
                cancellationToken.ThrowIfCancellationRequested();

                // Each job has its own try block, so one provider or storage error is logged and
                // counted and the loop moves on to the next job.
                try
                {
                    // Check status from provider
                    var updatedJob = await _videoService.GetJobStatusAsync(job.Id, cancellationToken);

                    // A null status leaves the job in Processing, so it is polled again on the
                    // next run.
                    if (updatedJob == null)
                    {
                        _logger.LogWarning("Generation job {JobId} not found in provider", job.Id);
                        continue;
                    }

                    // Any status other than these three cases leaves the job unchanged.
                    switch (updatedJob.Status)
                    {
                        case DppGenerationStatus.Completed:
                            await HandleCompletedJobAsync(job, updatedJob, cancellationToken);
                            completed++;
                            break;

                        case DppGenerationStatus.Failed:
                            job.MarkFailed(updatedJob.ErrorMessage ?? "Generation failed");
                            failed++;
                            _jobsFailed.Add(1);
                            _logger.LogWarning("Generation job {JobId} failed: {Error}",
                                job.Id, updatedJob.ErrorMessage);
                            break;

                        // Progress only moves forward: with a stored 40, a reported 30 is ignored
                        // while a reported 55 replaces it.
                        case DppGenerationStatus.Processing:
                            // Update progress
                            if (updatedJob.Progress > job.Progress)
                            {
                                job.UpdateProgress(updatedJob.Progress);
                            }

                            // Check if it's been too long (2 hours max)
                            if (job.StartedAt.HasValue &&
                                (DateTime.UtcNow - job.StartedAt.Value) > TimeSpan.FromHours(2))
                            {
                                // Age is measured from the local StartedAt: a job started at 10:00
                                // and still processing at 12:05 is failed here. A job with no
                                // StartedAt never times out.
                                job.MarkFailed("Generation timed out after 2 hours");
                                failed++;
                                _jobsFailed.Add(1);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown; a job whose status was not yet changed stays
                    // Processing and is polled again next run.
                    _pollErrors.Add(1);
                    _logger.LogError(ex, "Error polling generation job {JobId}", job.Id);
                }
            }

            // One save persists every MarkFailed, MarkCompleted, UpdateProgress and added result
            // from the loop together.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // completed counts every job the provider reported as Completed, whichever branch
            // HandleCompletedJobAsync took.
            _jobsCompleted.Add(completed);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation(
                "DPP generation poll completed: JobsCompleted={JobsCompleted}, JobsFailed={JobsFailed}",
                completed, failed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this job's own token was cancelled; the duration is still recorded
            // and the exception rethrown, with the activity status left unset.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("DPP generation poll job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets an OperationCanceledException not tied to this token pass through
            // without metrics. Every other error is counted, marks the activity failed and is
            // rethrown.
            _pollErrors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);

            _logger.LogError(ex, "Fatal error in DPP generation poll job");
            throw;
        }
    }

    private async Task HandleCompletedJobAsync(
        DppGenerationJob job,
        DppGenerationJob updatedJob,
        CancellationToken ct)
    {
        // A null or empty OutputUrl goes to the else branch, which fails the job without storing
        // anything.
        if (!string.IsNullOrEmpty(updatedJob.OutputUrl))
        {
            // Download and store the generated content
            using var httpClient = new HttpClient();
            var stream = await httpClient.GetStreamAsync(updatedJob.OutputUrl, ct);

            // Upload to our storage
            var fileName = $"generated_{job.Id}_{DateTime.UtcNow:yyyyMMddHHmmss}";
            // The extension, asset type and MIME type all follow from this flag. VideoCampaign
            // gives .mp4, Video and video/mp4. Every other type gives .png, Image and image/png.
            var isVideo = job.GenerationType == DppGenerationType.VideoCampaign;
            var extension = isVideo ? ".mp4" : ".png";

            var asset = await _assetStorage.UploadAsync(
                stream,
                fileName + extension,
                isVideo ? DppAssetType.Video : DppAssetType.Image,
                job.OrganizationId,
                DppAssetCategory.AiGenerated,
                ct);

            // Add result
            var result = DppGenerationResult.Create(
                job.Id,
                updatedJob.OutputUrl,
                isVideo ? "video/mp4" : "image/png",
                0);
            // The result keeps the provider URL and also links to the stored asset. Adding it to
            // the context lets the final save in ExecuteAsync write it.
            result.LinkToAsset(asset.Id);
            _dbContext.DppGenerationResults.Add(result);

            // Update job
            job.MarkCompleted(updatedJob.OutputUrl);

            _logger.LogInformation(
                "Generation job {JobId} completed, created asset {AssetId}",
                job.Id, asset.Id);
        }
        else
        {
            // This failure is logged but not added to _jobsFailed.
            job.MarkFailed("Completed but no output URL provided");
            _logger.LogWarning("Generation job {JobId} completed but no output URL", job.Id);
        }
    }
}
