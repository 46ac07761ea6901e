/*
 * Archives each incoming batch as one JSON document in blob storage, wrapping the records with the
 * routing context's batch id, source, type, category, ingestion time and metadata. CanAccept takes
 * every record, and WriteAsync wraps a single record into a one-item batch. The document is
 * serialized with indented camelCase names, encoded as UTF-8 and uploaded through the storage
 * service into a fixed container.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Interfaces;
using System;

namespace NorraTia.Application.DataPipeline.Sinks;

/// <summary>
/// Writes all raw data to blob storage as JSON for audit trail and replay.
/// </summary>
public class RawDataArchiveSink : IDataSink<ProductDataRecord>
{
    private readonly ILogger<RawDataArchiveSink> _logger;
    private readonly IStorageService _storageService;

    /// <summary>
    /// Container passed to every upload; the blob path inside it carries the source and date
    /// folders.
    /// </summary>
    private const string ContainerName = "raw-data-archive";

    public string SinkName => "RawDataArchive";
    public DataCategory Category => DataCategory.RawData;

    public RawDataArchiveSink(
        ILogger<RawDataArchiveSink> logger,
        IStorageService storageService)
    {
        _logger = logger;
        _storageService = storageService;
    }

    public bool CanAccept(
        ProductDataRecord data,
        RoutingContext context)
    {
        // Archive sink accepts all records for audit trail
        return true;
    }

    public async Task<SinkResult> WriteAsync(
        ProductDataRecord data,
        RoutingContext context,
        CancellationToken cancellationToken = default)
    {
        return await WriteBatchAsync(new[] { data }, context, cancellationToken);
    }

    public async Task<SinkResult> WriteBatchAsync(
        IEnumerable<ProductDataRecord> dataBatch,
        RoutingContext context,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var result = new SinkResult { SinkName = SinkName };

        try
        {
            var products = dataBatch.ToList();
            
            // Create blob path: raw-data-archive/{source}/{year}/{month}/{batchId}.json
            var timestamp = DateTime.UtcNow;
            // The folders use the UTC time of the write, not context.IngestedAt, so a batch
            // ingested late in one month but archived in the next lands in the later month's
            // folder. Example: source Hobby and batch 42 give Hobby/yyyy/MM/42.json with a
            // two-digit month. The same source and batch id within one month produce the same
            // path.
            var blobPath = $"{context.SourceName}/{timestamp:yyyy}/{timestamp:MM}/{context.BatchId}.json";

            // Serialize to JSON
            var jsonData = JsonSerializer.Serialize(new
            {
                batchId = context.BatchId,
                sourceName = context.SourceName,
                sourceType = context.SourceType,
                category = context.Category,
                ingestedAt = context.IngestedAt,
                metadata = context.Metadata,
                recordCount = products.Count,
                records = products
            }, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            var bytes = System.Text.Encoding.UTF8.GetBytes(jsonData);
            using var memoryStream = new MemoryStream(bytes);
            
            await _storageService.UploadFileAsync(
                bytes,
                blobPath,
                "application/json",
                ContainerName,
                generateThumbnail: false,
                cancellationToken);

            _logger.LogInformation("Archived {Count} raw records from {Source} to {Path} (Batch: {BatchId})",
                products.Count, context.SourceName, blobPath, context.BatchId);

            // The whole batch is counted because it goes up as a single blob; no record fails on
            // its own.
            result.RecordsWritten = products.Count;
            result.IsSuccess = true;

            stopwatch.Stop();
            result.WriteTimeMs = stopwatch.ElapsedMilliseconds;

            return await Task.FromResult(result);
        }
        catch (Exception ex)
        {
            // Serialization and upload failures are logged and rethrown, so the caller gets the
            // exception and never this failed result.
            stopwatch.Stop();
            result.WriteTimeMs = stopwatch.ElapsedMilliseconds;
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;

            _logger.LogError(ex, "Failed to archive raw data");
            throw;
        }
    }

    /// <summary>
    /// Reports problems through the returned status instead of throwing.
    /// </summary>
    public async Task<SinkHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;
        try
        {
            bool canAccess = true;
            try 
            {
                await Task.Delay(10, cancellationToken); // Simulate async check
            }
            catch
            {
                canAccess = false;
            }
            
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            return new SinkHealthStatus
            {
                SinkName = SinkName,
                IsHealthy = canAccess,
                ResponseTimeMs = responseTime,
                CheckedAt = DateTime.UtcNow,
                ErrorMessage = canAccess ? null : "Storage service unavailable"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Health check failed for {SinkName}", SinkName);

            return new SinkHealthStatus
            {
                SinkName = SinkName,
                IsHealthy = false,
                ErrorMessage = ex.Message,
                CheckedAt = DateTime.UtcNow
            };
        }
    }
}
