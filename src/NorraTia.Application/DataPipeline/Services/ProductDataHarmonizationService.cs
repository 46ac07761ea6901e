/*
 * Runs one registered ingestor's product data through fetch, ingestor-specific normalization,
 * rule-based normalization, deduplication, per-record validation and routing to sinks, and records
 * counts, score averages and timing in a HarmonizationResult. IngestFromAllSourcesAsync calls that
 * per-source pipeline for each ingestor in turn and turns a thrown failure into a failed result,
 * so one bad source does not stop the rest. CheckHealthAsync polls the ingestors the same way. The
 * injected collaborators are the only state, set once in the constructor and read by every call.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Application.DataPipeline.Models;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Services;

/// <summary>
/// End-to-end harmonization service
/// Orchestrates: Ingest → Normalize → Validate → Deduplicate → Persist
/// </summary>
public class ProductDataHarmonizationService
{
    /// <summary>
    /// Each use walks this sequence again: counting for log messages, the lookup in FindIngestor
    /// and the loops in the batch and health methods.
    /// </summary>
    private readonly IEnumerable<IProductDataIngestor> _ingestors;
    private readonly DataNormalizationService _normalizationService;
    private readonly DeduplicationEngine _deduplicationEngine;
    private readonly DataQualityValidator _qualityValidator;
    private readonly DataRoutingService _routingService;
    private readonly ILogger<ProductDataHarmonizationService> _logger;

    public ProductDataHarmonizationService(
        IEnumerable<IProductDataIngestor> ingestors,
        DataNormalizationService normalizationService,
        DeduplicationEngine deduplicationEngine,
        DataQualityValidator qualityValidator,
        DataRoutingService routingService,
        ILogger<ProductDataHarmonizationService> logger)
    {
        _ingestors = ingestors;
        _normalizationService = normalizationService;
        _deduplicationEngine = deduplicationEngine;
        _qualityValidator = qualityValidator;
        _routingService = routingService;
        _logger = logger;
    }

    /// <summary>
    /// Ingest from a specific source by name
    /// </summary>
    public async Task<HarmonizationResult> IngestFromSourceAsync(
        string sourceName,
        IngestionContext? context = null,
        CancellationToken cancellationToken = default)
    {
        // Started before the try so the catch block can also report elapsed time for runs that
        // fail.
        var stopwatch = Stopwatch.StartNew();
        var result = new HarmonizationResult { SourceName = sourceName };

        try
        {
            _logger.LogInformation("Starting harmonization pipeline for source: {SourceName}", sourceName);

            // Find ingestor
            var ingestor = FindIngestor(sourceName);
            // The throw happens inside the try, so an unknown source name is logged, stamped on
            // the result and rethrown like any other pipeline failure.
            if (ingestor == null)
            {
                throw new InvalidOperationException($"No ingestor registered for source: {sourceName}");
            }

            // Step 1: FETCH RAW DATA
            _logger.LogInformation("Fetching raw data from {SourceName}...", sourceName);
            // A caller that passes no context gets a default IngestionContext rather than handing
            // null to the ingestor.
            context ??= new IngestionContext();
            var rawData = await ingestor.FetchDataAsync(context, cancellationToken);
            result.RecordsFetched = rawData.RecordCount;
            _logger.LogInformation("Fetched {Count} records from {SourceName}", rawData.RecordCount, sourceName);

            // Step 2: NORMALIZE (Source format → ProductDataRecord)
            _logger.LogInformation("Normalizing {Count} records to ProductDataRecord format...", rawData.RecordCount);
            var normalized = await ingestor.NormalizeAsync(rawData, cancellationToken);
            result.RecordsNormalized = normalized.Count();

            // Step 3: APPLY DATA NORMALIZATION RULES
            _logger.LogInformation("Applying data normalization (manufacturer names, road names, etc.)...");
            // Runs before deduplication so the fuzzy matching in DeduplicationEngine compares
            // cleaned-up values rather than raw source spellings.
            var dataNormalized = normalized.Select(r => _normalizationService.Normalize(r)).ToList();

            // Step 4: DEDUPLICATE
            _logger.LogInformation("Deduplicating {Count} records...", dataNormalized.Count);
            // Deduplicate merges each matched group into one record, so RecordsDeduplicated can be
            // lower than RecordsNormalized. For example, 10 normalized records forming two pairs
            // plus 6 singles give 8.
            var deduplicated = _deduplicationEngine.Deduplicate(dataNormalized.ToList());
            result.RecordsDeduplicated = deduplicated.Count();

            // Step 5: VALIDATE DATA QUALITY
            _logger.LogInformation("Validating data quality for {Count} records...", deduplicated.Count());
            var validated = new List<ProductDataRecord>();
            var validationErrors = new List<string>();

            foreach (var record in deduplicated)
            {
                // Cancellation is checked only between records. Records after the break are
                // neither valid nor failed, yet the run still routes what was validated and
                // reports success. For example, cancelling after 4 of 10 records leaves 6
                // uncounted.
                if (cancellationToken.IsCancellationRequested)
                    break;

                var validationResult = await _qualityValidator.ValidateAsync(record, cancellationToken);
                if (validationResult.IsValid)
                {
                    validated.Add(record);
                }
                else
                {
                    result.RecordsFailed++;
                    // Each message is prefixed with the record's ExternalId so errors from
                    // different records stay apart. A record with two errors adds two lines, so
                    // this list can be longer than RecordsFailed.
                    validationErrors.AddRange(validationResult.Errors.Select(e => $"{record.ExternalId}: {e}"));
                }
            }

            result.RecordsValid = validated.Count;
            result.RecordErrors = validationErrors;

            // Step 6: ROUTE TO PERSISTENCE SINKS
            _logger.LogInformation("Routing {Count} validated records to sinks...", validated.Count);
            // Only records that passed validation reach the sinks, tagged with the requested
            // source name and the ingestor's SourceType.
            var routingResult = await _routingService.RouteProductDataAsync(
                validated,
                sourceName,
                ingestor.SourceType,
                cancellationToken);

            result.RecordsPersisted = routingResult.RecordsWritten;
            result.RoutingSummary = $"{routingResult.SinksSelected} sinks, {routingResult.RecordsWritten} written";

            // Calculate confidence and completeness averages
            if (validated.Count > 0)
            {
                // Guarded by the count check because Average throws on an empty sequence. With no
                // valid records both averages keep their default values.
                result.AverageConfidenceScore = validated.Average(r => r.ConfidenceScore);
                result.AverageCompletenessScore = validated.Average(r => r.CompletenessScore);
            }

            stopwatch.Stop();
            result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
            // Success is set only after routing and the averages have completed, so any exception
            // before this point leaves it false.
            result.IsSuccess = true;

            _logger.LogInformation(
                "Harmonization complete for {SourceName}: {Fetched} fetched → {Normalized} normalized → {Deduplicated} deduplicated → {Valid} valid → {Persisted} persisted ({Failed} failed) in {TimeMs}ms",
                sourceName,
                result.RecordsFetched,
                result.RecordsNormalized,
                result.RecordsDeduplicated,
                result.RecordsValid,
                result.RecordsPersisted,
                result.RecordsFailed,
                result.ProcessingTimeMs);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;

            _logger.LogError(ex, "Harmonization failed for source {SourceName}", sourceName);
            // The rethrow means the caller never receives this partly filled result.
            // IngestFromAllSourcesAsync builds its own failure entry instead.
            throw;
        }
    }

    /// <summary>
    /// Ingest from all registered sources
    /// </summary>
    public async Task<IEnumerable<HarmonizationResult>> IngestFromAllSourcesAsync(
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting harmonization for ALL {Count} registered sources", _ingestors.Count());

        var results = new List<HarmonizationResult>();

        foreach (var ingestor in _ingestors)
        {
            // Sources not reached before cancellation get no entry at all in the returned list.
            if (cancellationToken.IsCancellationRequested)
                break;

            try
            {
                // The same token is passed down, so cancellation can also cut a source's run short
                // inside IngestFromSourceAsync.
                var result = await IngestFromSourceAsync(ingestor.SourceName, cancellationToken: cancellationToken);
                results.Add(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to ingest from source: {SourceName}", ingestor.SourceName);
                // Carries only the name, the flag and the message. Record counts and
                // ProcessingTimeMs stay at their defaults because the detailed result was lost
                // with the exception.
                results.Add(new HarmonizationResult
                {
                    SourceName = ingestor.SourceName,
                    IsSuccess = false,
                    ErrorMessage = ex.Message
                });
            }
        }

        _logger.LogInformation(
            "Harmonization complete for all sources: {Successful}/{Total} succeeded",
            results.Count(r => r.IsSuccess),
            results.Count);

        return results;
    }

    /// <summary>
    /// Check health of all ingestors
    /// </summary>
    public async Task<Dictionary<string, IngestionHealthStatus>> CheckHealthAsync(
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Checking health of {Count} registered ingestors", _ingestors.Count());

        var healthStatuses = new Dictionary<string, IngestionHealthStatus>();

        foreach (var ingestor in _ingestors)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            try
            {
                var status = await ingestor.CheckHealthAsync(cancellationToken);
                // Keyed by SourceName through the indexer, so a later ingestor with the same exact
                // name overwrites the earlier entry instead of throwing.
                healthStatuses[ingestor.SourceName] = status;

                if (!status.IsHealthy)
                {
                    _logger.LogWarning("Ingestor {SourceName} is unhealthy: {Error}",
                        ingestor.SourceName, status.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Health check failed for ingestor: {SourceName}", ingestor.SourceName);
                // A thrown health check is turned into an unhealthy status so the remaining
                // ingestors are still polled and every checked source has an entry.
                healthStatuses[ingestor.SourceName] = new IngestionHealthStatus
                {
                    SourceName = ingestor.SourceName,
                    IsHealthy = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        // Counts only the entries collected, which after cancellation can be fewer than the
        // registered ingestors.
        var healthy = healthStatuses.Values.Count(s => s.IsHealthy);
        _logger.LogInformation("Health check complete: {Healthy}/{Total} ingestors healthy",
            healthy, healthStatuses.Count);

        return healthStatuses;
    }

    /// <summary>
    /// Get list of registered data sources
    /// </summary>
    public IEnumerable<(string Name, DataSourceType Type)> GetRegisteredSources()
    {
        // Returns a lazy projection, so each enumeration reads the ingestors' current SourceName
        // and SourceType again.
        return _ingestors.Select(i => (i.SourceName, i.SourceType));
    }

    // --- Private helper methods ---

    private IProductDataIngestor? FindIngestor(string sourceName)
    {
        // Returns null when nothing matches. Because matching ignores case and takes the first
        // hit, two ingestors whose names differ only in case both resolve to the earlier one.
        return _ingestors.FirstOrDefault(i => 
            i.SourceName.Equals(sourceName, StringComparison.OrdinalIgnoreCase));
    }
}
