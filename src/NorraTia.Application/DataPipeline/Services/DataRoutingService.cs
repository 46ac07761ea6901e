/*
 * Sends a batch of product records to the injected product sinks. Each sink whose CanAccept takes
 * at least one record is selected, and it then receives only the records it accepts. Per-sink
 * results and counts are summed into a RoutingResult tagged with a fresh batch id; a sink that
 * throws is recorded in Errors while the remaining sinks still run. A separate health check asks
 * every sink for its status and turns exceptions into unhealthy entries keyed by sink name.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Services;

/// <summary>
/// Central routing service that applies routing rules and distributes data to sinks.
/// </summary>
public class DataRoutingService
{
    private readonly IEnumerable<IDataSink<ProductDataRecord>> _productSinks;
    private readonly ILogger<DataRoutingService> _logger;

    public DataRoutingService(
        IEnumerable<IDataSink<ProductDataRecord>> productSinks,
        ILogger<DataRoutingService> logger)
    {
        _productSinks = productSinks;
        _logger = logger;
    }

    #region Product Routing

    /// <summary>
    /// Route product data based on sources and destination.
    /// </summary>
    /// <param name="products">Product records to route</param>
    /// <param name="sourceName">Name of the data source (e.g., "ManualEntry")</param>
    /// <param name="sourceType">Type of data source</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Routing result with success/failure counts</returns>
    public async Task<RoutingResult> RouteProductDataAsync(
        IEnumerable<ProductDataRecord> products,
        string sourceName,
        DataSourceType sourceType,
        CancellationToken cancellationToken = default)
    {
        // A new id is generated on every call and reaches the sinks through the routing context.
        var batchId = Guid.NewGuid();
        var result = new RoutingResult
        {
            BatchId = batchId,
            SourceName = sourceName,
            Category = DataCategory.ProductCatalog,
            TotalRecords = products.Count()
        };

        try
        {
            _logger.LogInformation(
                "Routing {Count} product records from {Source} (Batch: {BatchId})",
                products.Count(), sourceName, batchId);

            // One context instance is shared by sink selection, every CanAccept call and every
            // sink write.
            var context = new RoutingContext
            {
                SourceName = sourceName,
                SourceType = sourceType,
                Category = DataCategory.ProductCatalog,
                IngestedAt = DateTime.UtcNow,
                BatchId = batchId,
                Metadata = new Dictionary<string, string>
                {
                    ["RecordCount"] = products.Count().ToString()
                }
            };

            // Select appropriate sinks for product data
            var selectedSinks = SelectProductSinks(products, context);

            if (!selectedSinks.Any())
            {
                _logger.LogWarning(
                    "No sinks selected for product data from {Source}",
                    sourceName);
                // Returning here leaves IsSuccess false and RecordsWritten zero, both when no
                // sinks are registered and when none accepts any record.
                result.SinksSelected = 0;
                return result;
            }

            result.SinksSelected = selectedSinks.Count();
            _logger.LogInformation(
                "Selected {Count} sinks for product data: {Sinks}",
                selectedSinks.Count(), string.Join(", ", selectedSinks.Select(s => s.SinkName)));

            // Write product data to all selected sinks
            foreach (var sink in selectedSinks)
            {
                // Cancellation stops before the next sink and returns the partial result normally
                // instead of throwing.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // Each selected sink receives only the records its CanAccept takes.
                    var sinkResult = await sink.WriteBatchAsync(products.Where(p => sink.CanAccept(p, context)).ToList(), context, cancellationToken);
                    result.SinkResults.Add(sinkResult);
                    // Counts are summed across sinks, so 10 records fully taken by sink A and 4 of
                    // them by sink B can give 14 written against a TotalRecords of 10.
                    result.RecordsWritten += sinkResult.RecordsWritten;
                    result.RecordsFailed += sinkResult.RecordsFailed;

                    _logger.LogInformation(
                        "Sink {SinkName}: {Written} written, {Failed} failed in {Time}ms",
                        sinkResult.SinkName,
                        sinkResult.RecordsWritten,
                        sinkResult.RecordsFailed,
                        sinkResult.WriteTimeMs);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to write to sink: {SinkName}", sink.SinkName);
                    // A sink that throws adds no SinkResult, so it cannot contribute to IsSuccess.
                    result.Errors.Add($"{sink.SinkName}: {ex.Message}");
                }
            }

            // One successful sink is enough for the batch to count as successful, even if others
            // failed or threw.
            result.IsSuccess = result.SinkResults.Any(r => r.IsSuccess);

            _logger.LogInformation(
                "Routing complete for batch {BatchId}: {Written} written, {Failed} failed to {SinkCount} sinks",
                batchId, result.RecordsWritten, result.RecordsFailed, result.SinksSelected);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Routing failed for batch {BatchId}", batchId);
            result.IsSuccess = false;
            result.Errors.Add(ex.Message);
            // The exception is rethrown, so the caller receives the exception and never sees this
            // result object.
            throw;
        }
    }

    /// <summary>
    /// Select appropriate sinks for product data.
    /// </summary>
    private List<IDataSink<ProductDataRecord>> SelectProductSinks(
        IEnumerable<ProductDataRecord> products,
        RoutingContext context)
    {
        var selectedSinks = new List<IDataSink<ProductDataRecord>>();

        foreach (var sink in _productSinks)
        {
            // Check if sink can accept any of the products
            if (products.Any(p => sink.CanAccept(p, context)))
            {
                selectedSinks.Add(sink);
                _logger.LogDebug("Sink {SinkName} selected for routing", sink.SinkName);
            }
            else
            {
                _logger.LogDebug("Sink {SinkName} skipped (routing rules not met)", sink.SinkName);
            }
        }

        return selectedSinks;
    }

    #endregion

    #region Health Checks

    /// <summary>
    /// Check health of all configured sinks.
    /// </summary>
    public async Task<Dictionary<string, SinkHealthStatus>> CheckSinkHealthAsync(
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Checking health of {Count} registered sinks", _productSinks.Count());

        var healthStatuses = new Dictionary<string, SinkHealthStatus>();

        // Check product sinks
        foreach (var sink in _productSinks)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            try
            {
                var health = await sink.CheckHealthAsync(cancellationToken);
                // Entries are keyed by SinkName, so if two sinks share a name, the later one
                // overwrites the earlier.
                healthStatuses[sink.SinkName] = health;

                if (!health.IsHealthy)
                {
                    _logger.LogWarning(
                        "Sink {SinkName} is unhealthy: {Error}",
                        sink.SinkName, health.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Health check failed for sink: {SinkName}", sink.SinkName);
                // An exception is turned into an unhealthy status, which lets the remaining sinks
                // still be checked.
                healthStatuses[sink.SinkName] = new SinkHealthStatus
                {
                    SinkName = sink.SinkName,
                    IsHealthy = false,
                    ErrorMessage = ex.Message,
                    CheckedAt = DateTime.UtcNow
                };
            }
        }

        // Counts only the sinks checked before any cancellation, so the total can be smaller than
        // the registered count.
        var healthyCount = healthStatuses.Values.Count(s => s.IsHealthy);
        _logger.LogInformation(
            "Health check complete: {Healthy}/{Total} sinks healthy",
            healthyCount, healthStatuses.Count);

        return healthStatuses;
    }

    #endregion
}

/// <summary>
/// Result of a routing operation.
/// </summary>
public class RoutingResult
{
    public Guid BatchId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public DataCategory Category { get; set; }
    public int TotalRecords { get; set; }
    public int SinksSelected { get; set; }
    /// <summary>
    /// RecordsWritten and RecordsFailed are sums over SinkResults and can exceed TotalRecords when
    /// several sinks take the same records.
    /// </summary>
    public int RecordsWritten { get; set; }
    public int RecordsFailed { get; set; }
    public bool IsSuccess { get; set; }

    public List<SinkResult> SinkResults { get; set; } = new();
    /// <summary>
    /// Holds one message per sink that threw during writing, plus the exception message when
    /// routing as a whole fails.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}
