/*
 * Finds up to five pending, non-deleted 3D generation batches, oldest first, and processes them
 * one at a time. For each batch it marks the batch as processing, then handles its pending items
 * in turn. Each item collects the rolling stock's six positional photos. If any photo is missing,
 * the item fails straight away. Otherwise the photo URLs are posted to a Blender service, and the
 * returned job id is polled until the job finishes or the attempts run out. Item and rolling stock
 * statuses change together and are saved after every item, and counters plus a duration histogram
 * record batches, item outcomes and job errors.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Net.Http.Json;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Background job that processes enqueued 3D model generation batches via Blender service.
/// </summary>
public class Model3DGenerationJob : IScheduledJob
{
    /// <summary>
    /// A single context is used for the whole run, so entities loaded in ProcessBatchAsync stay
    /// tracked and are written by each later SaveChangesAsync call, including changes made inside
    /// ProcessBatchItemAsync.
    /// </summary>
    private readonly IApplicationDbContext _dbContext;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<Model3DGenerationJob> _logger;
    private readonly Counter<int> _batchesProcessed;
    private readonly Counter<int> _itemsCompleted;
    private readonly Counter<int> _itemsFailed;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public Model3DGenerationJob(
        IApplicationDbContext dbContext,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        IMeterFactory meterFactory,
        ILogger<Model3DGenerationJob> logger)
    {
        _dbContext = dbContext;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
        
        // The meter name is the same one MuseumScraperJob creates, so both jobs' instruments are
        // published under one meter and told apart by their instrument names.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _batchesProcessed = meter.CreateCounter<int>("model3d.batches.processed", unit: "batches", description: "3D generation batches processed");
        _itemsCompleted = meter.CreateCounter<int>("model3d.items.completed", unit: "items", description: "3D generation items completed");
        _itemsFailed = meter.CreateCounter<int>("model3d.items.failed", unit: "items", description: "3D generation items failed");
        _errors = meter.CreateCounter<int>("model3d.errors", unit: "errors", description: "3D generation job errors");
        _executionDuration = meter.CreateHistogram<double>("model3d.duration", unit: "ms", description: "3D generation job duration");
    }

    public string JobName => "3d-model-generation";
    public string? CronExpression => null; // Interval-based
    /// <summary>
    /// The five-minute interval is far shorter than the thirty-minute expected duration, because
    /// one run can spend up to about five minutes polling for each item.
    /// </summary>
    public TimeSpan? Interval => TimeSpan.FromMinutes(5); // Every 5 minutes
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Processes pending 3D model generation batches via Blender service";

    /// <summary>
    /// Loads the batch queue, hands each batch to ProcessBatchAsync in order and records the
    /// elapsed time on every exit path, whether it returns early, completes, is cancelled or fails.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var activity = Activity.Current?.Source.StartActivity("Model3DGeneration", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("3D model generation job started");

            // Only batches with status "Pending" and no deletion time are taken, oldest first and
            // at most five, so with twelve waiting, this run takes the five oldest and the rest
            // wait for later runs.
            var pendingBatches = await _dbContext.Model3DGenerationBatches
                .Where(b => b.Status == "Pending" && b.DeletedAt == null)
                .OrderBy(b => b.CreatedAt)
                .Take(5) // Process up to 5 batches per run to avoid overload
                .ToListAsync(cancellationToken);

            // An empty queue still records a duration sample but leaves the activity status unset.
            if (pendingBatches.Count == 0)
            {
                _logger.LogDebug("No pending 3D generation batches found");
                _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
                return;
            }

            _logger.LogInformation("Found {Count} pending batch(es) to process", pendingBatches.Count);

            // Batches run sequentially, and the counter is only incremented after
            // ProcessBatchAsync returns, so an exception escaping one batch stops the remaining
            // batches and that batch is not counted.
            foreach (var batch in pendingBatches)
            {
                await ProcessBatchAsync(batch, cancellationToken);
                _batchesProcessed.Add(1);
            }

            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation("3D model generation job completed");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("3D model generation job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in 3D model generation job");
            throw;
        }
    }

    /// <summary>
    /// Marks the batch as processing and saves it, then handles the batch's pending items in turn,
    /// counting each one as completed or failed on the batch and in the metrics. Finally it
    /// completes the batch.
    /// </summary>
    private async Task ProcessBatchAsync(Model3DGenerationBatch batch, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Processing batch {BatchId} with {ItemCount} items",
            batch.Id, batch.TotalItems);

        // Saving here stores the batch's state change before the item loop, which can take several
        // minutes per item.
        batch.StartProcessing();
        await _dbContext.SaveChangesAsync(cancellationToken);

        // RollingStock is included because ProcessBatchItemAsync reads its name and calls its
        // status methods. Only items still "Pending" are loaded, so items already handled on an
        // earlier run are skipped.
        var pendingItems = await _dbContext.Model3DGenerationBatchItems
            .Include(bi => bi.RollingStock)
            .Where(bi => bi.BatchId == batch.Id && bi.Status == "Pending")
            .ToListAsync(cancellationToken);

        foreach (var item in pendingItems)
        {
            try
            {
                // A false result covers missing photos and any generation failure; in both cases
                // the item has already been given its failure state.
                if (await ProcessBatchItemAsync(item, cancellationToken))
                {
                    batch.IncrementCompleted();
                    _itemsCompleted.Add(1);
                }
                else
                {
                    batch.IncrementFailed();
                    _itemsFailed.Add(1);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process batch item {ItemId} for RollingStock {RollingStockId}",
                    item.Id, item.RollingStockId);
                item.Fail(ex.Message);
                batch.IncrementFailed();
                _itemsFailed.Add(1);
            }

            // Saving after every item stores each outcome before the next, possibly long,
            // generation call begins.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // The batch is completed even when every item failed; the logged totals come from the
        // batch's own counters.
        batch.Complete();
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Batch {BatchId} completed: {Completed} succeeded, {Failed} failed",
            batch.Id, batch.CompletedItems, batch.FailedItems);
    }

    /// <summary>
    /// Returns true only when the Blender call yields a non-empty model URL. Both the item and its
    /// rolling stock are moved to processing first, and the caller saves these changes together
    /// with the final state.
    /// </summary>
    private async Task<bool> ProcessBatchItemAsync(Model3DGenerationBatchItem item, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Processing item {ItemId} for RollingStock {Name}",
            item.Id, item.RollingStock.Name);

        item.StartProcessing();
        item.RollingStock.SetModel3DProcessing();

        // The photos are only read, so they are not tracked. They are matched by entity id and the
        // "RollingStock" entity type, with soft-deleted photos excluded.
        var photos = await _dbContext.Photos
            .AsNoTracking()
            .Where(p => p.EntityId == item.RollingStockId && p.EntityType == "RollingStock" && p.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // There is one URL per position. If a position has several photos, FirstOrDefault takes
        // whichever comes first in the unordered query result. These keys are the ones
        // GenerateModel3DAsync reads back.
        var photoUrls = new Dictionary<string, string?>
        {
            ["left"] = photos.FirstOrDefault(p => p.Position == PhotoPosition.Left)?.StorageUrl,
            ["right"] = photos.FirstOrDefault(p => p.Position == PhotoPosition.Right)?.StorageUrl,
            ["top"] = photos.FirstOrDefault(p => p.Position == PhotoPosition.Top)?.StorageUrl,
            ["bottom"] = photos.FirstOrDefault(p => p.Position == PhotoPosition.Bottom)?.StorageUrl,
            ["front"] = photos.FirstOrDefault(p => p.Position == PhotoPosition.Front)?.StorageUrl,
            ["rear"] = photos.FirstOrDefault(p => p.Position == PhotoPosition.Rear)?.StorageUrl,
        };

        // A null or empty URL counts as missing. For example, if only the front and rear photos
        // are absent, both keys are listed in the warning and no Blender call is made.
        var missingPhotos = photoUrls.Where(kv => string.IsNullOrEmpty(kv.Value)).Select(kv => kv.Key).ToList();
        if (missingPhotos.Count > 0)
        {
            item.SetMissingPhotos();
            item.RollingStock.SetModel3DFailed();
            _logger.LogWarning("Item {ItemId} missing photos: {Missing}",
                item.Id, string.Join(", ", missingPhotos));
            return false;
        }

        // Any failure inside the call comes back as null rather than as an exception.
        var modelUrl = await GenerateModel3DAsync(item.RollingStock, photoUrls, cancellationToken);

        if (string.IsNullOrEmpty(modelUrl))
        {
            item.Fail("3D model generation failed");
            item.RollingStock.SetModel3DFailed();
            return false;
        }

        item.Complete(modelUrl);
        item.RollingStock.SetModel3DCompleted(modelUrl);

        _logger.LogInformation("Successfully generated 3D model for {Name}: {Url}",
            item.RollingStock.Name, modelUrl);
        return true;
    }

    /// <summary>
    /// Posts the asset and photo URLs to the Blender service and returns the model URL obtained by
    /// polling, or null on any failure. An absent endpoint setting falls back to the localhost
    /// address, and that address is treated as unconfigured, so no request is sent.
    /// </summary>
    private async Task<string?> GenerateModel3DAsync(RollingStock rollingStock, Dictionary<string, string?> photoUrls, CancellationToken cancellationToken)
    {
        var blenderEndpoint = _configuration["Blender:Endpoint"] ?? "http://localhost:8080";

        if (string.IsNullOrEmpty(blenderEndpoint) || blenderEndpoint == "http://localhost:8080")
        {
            _logger.LogWarning("Blender endpoint not configured — cannot generate 3D model for asset {AssetId}", rollingStock.Id);
            return null;
        }

        try
        {
            // The ten-minute timeout applies to each request on this client, which covers the
            // initial POST and every later status poll.
            var client = _httpClientFactory.CreateClient("BlenderService");
            client.BaseAddress = new Uri(blenderEndpoint);
            client.Timeout = TimeSpan.FromMinutes(10);

            // The anonymous object is serialized to JSON using these property names. The
            // dimensions are the same constant values for every asset.
            var request = new
            {
                organizationId = rollingStock.OrganizationId.ToString(),
                assetId = rollingStock.Id.ToString(),
                assetName = rollingStock.Name,
                leftPhotoUrl = photoUrls["left"],
                rightPhotoUrl = photoUrls["right"],
                topPhotoUrl = photoUrls["top"],
                bottomPhotoUrl = photoUrls["bottom"],
                frontPhotoUrl = photoUrls["front"],
                rearPhotoUrl = photoUrls["rear"],
                dimensions = new { length = 10.0, width = 2.0, height = 3.0 }
            };

            _logger.LogInformation("Calling Blender service at {Endpoint} for asset {AssetId}",
                blenderEndpoint, rollingStock.Id);

            var response = await client.PostAsJsonAsync("/generate", request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Blender service returned {StatusCode}: {Error}", response.StatusCode, error);
                return null;
            }

            // The web serializer defaults that ReadFromJsonAsync uses match JSON property names
            // case-insensitively. A missing body or an empty job id is treated as a failed call.
            var result = await response.Content.ReadFromJsonAsync<BlenderGenerateResponse>(cancellationToken);
            if (result == null || string.IsNullOrEmpty(result.JobId))
            {
                _logger.LogError("Invalid response from Blender service");
                return null;
            }

            return await WaitForJobCompletionAsync(client, result.JobId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to call Blender service for asset {AssetId}", rollingStock.Id);
            return null;
        }
    }

    /// <summary>
    /// Polls the status endpoint up to 60 times with a five-second delay before each poll, so
    /// waiting lasts roughly 300 seconds plus request time. A non-success response, a null body, an
    /// unrecognised status or an exception all just use up one attempt.
    /// </summary>
    private async Task<string?> WaitForJobCompletionAsync(HttpClient client, string jobId, CancellationToken cancellationToken)
    {
        var maxAttempts = 60;
        var attempt = 0;

        while (attempt < maxAttempts)
        {
            // The delay sits outside the inner try, so cancellation here leaves the loop instead
            // of being logged as a polling error.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

            attempt++;
            try
            {
                var response = await client.GetAsync($"/status/{jobId}", cancellationToken);
                if (!response.IsSuccessStatusCode) continue;

                var status = await response.Content.ReadFromJsonAsync<BlenderJobStatus>(cancellationToken);
                if (status == null) continue;

                switch (status.Status)
                {
                    // Only the exact lower-case values "completed" and "failed" end polling early.
                    // A completed job with no ModelUrl returns null, which the caller treats as a
                    // failure.
                    case "completed":
                        _logger.LogInformation("Job {JobId} completed: {ModelUrl}", jobId, status.ModelUrl);
                        return status.ModelUrl;
                    case "failed":
                        _logger.LogError("Job {JobId} failed: {Error}", jobId, status.Error);
                        return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error polling job status");
            }
        }

        // This is reached after all 60 attempts pass without a completed or failed status.
        _logger.LogError("Job {JobId} timed out after {Attempts} attempts", jobId, maxAttempts);
        return null;
    }

    /// <summary>
    /// This is the shape of the /generate response; only JobId is read.
    /// </summary>
    private class BlenderGenerateResponse
    {
        public string? JobId { get; set; }
        public string? Status { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// This is the shape of the /status response; Status, ModelUrl and Error are read by the
    /// polling loop.
    /// </summary>
    private class BlenderJobStatus
    {
        public string? Id { get; set; }
        public string? Status { get; set; }
        public string? ModelUrl { get; set; }
        public string? Error { get; set; }
    }
}
