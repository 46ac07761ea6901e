/*
 * Persists product records into the master catalog, merging each record into a matching row or
 * inserting a new one. CanAccept is a separate quality gate that WriteBatchAsync does not call.
 * WriteBatchAsync, which WriteAsync uses with a one-item batch, looks each record up by barcode,
 * then by catalog number plus manufacturer, then by fingerprint, and either updates the match or
 * stages a new entity. Changes are only staged on the shared context during the loop and are
 * written by one SaveChangesAsync at the end. A completed save stores a timestamp that
 * CheckHealthAsync reports.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace NorraTia.Application.DataPipeline.Sinks;

/// <summary>
/// Writes aggregated, normalized product data to MasterProductCatalog.
/// This is where the real deduplication and entity resolution happens.
/// </summary>
public class ProductCatalogSink : IDataSink<ProductDataRecord>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ProductCatalogSink> _logger;
    /// <summary>
    /// Null until a batch save completes. It is set even when every record in the batch failed,
    /// because it follows SaveChangesAsync rather than the written count.
    /// </summary>
    private DateTime? _lastSuccessfulWrite;

    public string SinkName => "ProductCatalog";
    public DataCategory Category => DataCategory.ProductCatalog;

    public ProductCatalogSink(IApplicationDbContext context, ILogger<ProductCatalogSink> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Rejects a blank product name or source system, and rejects confidence below 0.3 or
    /// completeness below 30. The two thresholds differ in size by a factor of 100; for example,
    /// confidence 0.5 with completeness 25 is rejected.
    /// </summary>
    public bool CanAccept(
        ProductDataRecord data,
        RoutingContext context)
    {
        // Validate required fields
        if (string.IsNullOrWhiteSpace(data.ProductName))
        {
            _logger.LogDebug("Product rejected: Missing product name");
            return false;
        }

        if (string.IsNullOrWhiteSpace(data.SourceSystem))
        {
            _logger.LogDebug("Product rejected: Missing source system");
            return false;
        }

        // Minimum confidence threshold
        if (data.ConfidenceScore < 0.3m || (decimal)data.CompletenessScore < 30)
        {
            _logger.LogDebug("Product rejected: Low quality (Confidence: {Confidence}, Completeness: {Completeness})",
                data.ConfidenceScore, data.CompletenessScore);
            return false;
        }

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
            // Materialized once, so the count logged here and the loop see the same items.
            var products = dataBatch.ToList();
            _logger.LogInformation("Writing {Count} products to {SinkName} from {Source}",
                products.Count, SinkName, context.SourceName);

            foreach (var product in products)
            {
                // Cancellation stops the loop before the next record; records already staged are
                // still handed to the save below, with the same token.
                if (cancellationToken.IsCancellationRequested)
                    break;

                // Per-record failures are counted and collected as 'ExternalId: message' and do
                // not stop the batch. RecordsWritten counts records staged for saving, before the
                // save has run.
                try
                {
                    // Try to find existing product
                    var existing = await FindExistingProductAsync(product, cancellationToken);

                    if (existing != null)
                    {
                        await UpdateProductAsync(existing, product, context, cancellationToken);
                        result.RecordsWritten++;
                    }
                    else
                    {
                        await InsertProductAsync(product, context, cancellationToken);
                        result.RecordsWritten++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to write product: {ProductName} from {Source}",
                        product.ProductName, product.SourceSystem);
                    
                    result.RecordsFailed++;
                    result.RecordErrors.Add($"{product.ExternalId}: {ex.Message}");
                }
            }

            // Lookups check rows already tracked by the context before querying the database, so
            // records in one batch with the same barcode, catalog key or fingerprint resolve to
            // one row.
            await _context.SaveChangesAsync(cancellationToken);

            _lastSuccessfulWrite = DateTime.UtcNow;

            stopwatch.Stop();
            result.WriteTimeMs = stopwatch.ElapsedMilliseconds;
            // An empty batch, or one where every record failed, reports IsSuccess false even
            // though the save itself went through.
            result.IsSuccess = result.RecordsWritten > 0;

            _logger.LogInformation("Wrote {Written} products to {SinkName} ({Failed} failed) in {Time}ms",
                result.RecordsWritten, SinkName, result.RecordsFailed, result.WriteTimeMs);

            return result;
        }
        catch (Exception ex)
        {
            // Reached when materializing the batch or the save throws. The timing and the message
            // are put on result, but the exception is rethrown, so that result is never returned.
            stopwatch.Stop();
            result.WriteTimeMs = stopwatch.ElapsedMilliseconds;
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;

            _logger.LogError(ex, "Failed to write batch to {SinkName}", SinkName);
            throw;
        }
    }

    /// <summary>
    /// Tries three keys from strongest to loosest, skips a key whose field is blank, and returns
    /// the first hit. Example: a record whose barcode matches nothing, but whose catalog number and
    /// manufacturer match a row, resolves through the second strategy. Staged rows are compared in
    /// memory with C# string equality, which is case-sensitive. Stored rows are compared by the
    /// database query, whose case rules follow the provider and column collation.
    /// </summary>
    private async Task<MasterProductCatalog?> FindExistingProductAsync(
        ProductDataRecord product,
        CancellationToken cancellationToken)
    {
        // Strategy 1: Match by UPC (best match - globally unique)
        if (!string.IsNullOrWhiteSpace(product.UpcBarcode))
        {
            var existing = await FindStagedOrStoredAsync(p => p.UpcBarcode == product.UpcBarcode, cancellationToken);
            
            if (existing != null)
                return existing;
        }

        // Strategy 2: Match by catalog number + manufacturer
        if (!string.IsNullOrWhiteSpace(product.CatalogNumber) &&
            !string.IsNullOrWhiteSpace(product.ManufacturerName))
        {
            var existing = await FindStagedOrStoredAsync(p => 
                    p.CatalogNumber == product.CatalogNumber && 
                    p.ManufacturerName == product.ManufacturerName, 
                    cancellationToken);
            
            if (existing != null)
                return existing;
        }

        // Strategy 3: Match by fingerprint (loose match)
        if (!string.IsNullOrWhiteSpace(product.Fingerprint))
        {
            var existing = await FindStagedOrStoredAsync(p => p.Fingerprint == product.Fingerprint, cancellationToken);
            
            if (existing != null)
                return existing;
        }

        return null;
    }

    /// <summary>
    /// A row staged earlier in this batch (tracked, not yet saved) that matches, else a stored one.
    /// </summary>
    private async Task<MasterProductCatalog?> FindStagedOrStoredAsync(
        Expression<Func<MasterProductCatalog, bool>> match,
        CancellationToken cancellationToken) =>
        _context.MasterProductCatalog.Local.FirstOrDefault(match.Compile())
        ?? await _context.MasterProductCatalog.FirstOrDefaultAsync(match, cancellationToken);

    /// <summary>
    /// Only stages the entity with Add; nothing reaches the database until WriteBatchAsync saves.
    /// ProductName falls back to an empty string because this path does not recheck CanAccept.
    /// ObservationCount starts at 1.
    /// </summary>
    private async Task InsertProductAsync(
        ProductDataRecord product,
        RoutingContext context,
        CancellationToken cancellationToken)
    {
        var entity = new MasterProductCatalog
        {
            ProductName = product.ProductName ?? string.Empty,
            ManufacturerName = product.ManufacturerName,
            CatalogNumber = product.CatalogNumber,
            UpcBarcode = product.UpcBarcode,
            Scale = product.Scale,
            RoadName = product.RoadName,
            RoadNumber = product.RoadNumber,
            CurrentPrice = product.CurrentPrice,
            ImageUrl = product.ImageUrl,
            SourceUrl = product.SourceUrl,
            SourceSystem = product.SourceSystem,
            ConfidenceScore = product.ConfidenceScore,
            CompletenessScore = product.CompletenessScore,
            Fingerprint = product.Fingerprint,
            FirstSeenAt = DateTime.UtcNow,
            LastSeenAt = DateTime.UtcNow,
            LastUpdatedAt = DateTime.UtcNow,
            LastUpdatedFrom = context.SourceName,
            ObservationCount = 1
        };

        _context.MasterProductCatalog.Add(entity);
        
        _logger.LogDebug("Inserted new product: {ProductName} from {Source}",
            product.ProductName, context.SourceName);
    }

    /// <summary>
    /// Descriptive fields are replaced only when the new record beats the stored one on confidence
    /// or on completeness. Even then, blank incoming values never overwrite stored ones, and
    /// ProductName is never changed. Both scores are then copied from the new record: stored 0.9
    /// and 60 against new 0.5 and 80 takes the new fields and lowers confidence to 0.5.
    /// </summary>
    private Task UpdateProductAsync(
        MasterProductCatalog existing,
        ProductDataRecord newData,
        RoutingContext context,
        CancellationToken cancellationToken)
    {
        // Update if new data is higher confidence
        if (newData.ConfidenceScore > existing.ConfidenceScore ||
            newData.CompletenessScore > existing.CompletenessScore)
        {
            // Update fields if we have better data
            if (!string.IsNullOrWhiteSpace(newData.ManufacturerName))
                existing.ManufacturerName = newData.ManufacturerName;
            
            if (!string.IsNullOrWhiteSpace(newData.CatalogNumber))
                existing.CatalogNumber = newData.CatalogNumber;
            
            if (!string.IsNullOrWhiteSpace(newData.UpcBarcode))
                existing.UpcBarcode = newData.UpcBarcode;
            
            if (!string.IsNullOrWhiteSpace(newData.Scale))
                existing.Scale = newData.Scale;
            
            if (!string.IsNullOrWhiteSpace(newData.RoadName))
                existing.RoadName = newData.RoadName;
            
            if (!string.IsNullOrWhiteSpace(newData.RoadNumber))
                existing.RoadNumber = newData.RoadNumber;
            
            if (!string.IsNullOrWhiteSpace(newData.ImageUrl))
                existing.ImageUrl = newData.ImageUrl;
            
            if (!string.IsNullOrWhiteSpace(newData.SourceUrl))
                existing.SourceUrl = newData.SourceUrl;

            existing.ConfidenceScore = newData.ConfidenceScore;
            existing.CompletenessScore = newData.CompletenessScore;
        }

        // Always update price if provided
        if (newData.CurrentPrice.HasValue)
        {
            existing.CurrentPrice = newData.CurrentPrice;
        }

        existing.LastSeenAt = DateTime.UtcNow;
        existing.LastUpdatedAt = DateTime.UtcNow;
        existing.LastUpdatedFrom = context.SourceName;
        // Every match counts as an observation. Two records with the same barcode in one batch
        // give a row inserted with 1 that the second record, matching the staged row, raises to 2.
        existing.ObservationCount++;

        _logger.LogDebug("Updated existing product: {ProductName} (Observations: {Count})",
            existing.ProductName, existing.ObservationCount);
        
        // The changes are made synchronously on tracked entities, so a completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Times one CountAsync round trip. A failure is logged and returned as an unhealthy status
    /// rather than thrown, and that status leaves LastSuccessfulWrite unset.
    /// </summary>
    public async Task<SinkHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;
        try
        {
            // Quick query to test connectivity
            await _context.MasterProductCatalog.CountAsync(cancellationToken);
            
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            return new SinkHealthStatus
            {
                SinkName = SinkName,
                IsHealthy = true,
                ResponseTimeMs = responseTime,
                CheckedAt = DateTime.UtcNow,
                LastSuccessfulWrite = _lastSuccessfulWrite
            };
        }
        catch (Exception ex)
        {
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            
            _logger.LogError(ex, "Health check failed for {SinkName}", SinkName);

            return new SinkHealthStatus
            {
                SinkName = SinkName,
                IsHealthy = false,
                ErrorMessage = ex.Message,
                ResponseTimeMs = responseTime,
                CheckedAt = DateTime.UtcNow
            };
        }
    }
}
