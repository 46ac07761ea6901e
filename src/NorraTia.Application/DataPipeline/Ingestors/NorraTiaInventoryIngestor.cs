/*
 * Turns the internal rolling stock table into the pipeline's normalized product records by way of
 * a JSON round trip. FetchDataAsync reads one page of non-deleted RollingStock rows, optionally
 * filtered by a search term, and serializes them into a RawDataBatch. NormalizeAsync deserializes
 * that same JSON back into entities, using IncludeNonPublicSetters so properties with non-public
 * setters are filled too, and maps each one through MapRollingStockToProductData.
 * CalculateCompleteness gives each record a weighted 0–100 score, while confidence is fixed at
 * 100. CheckHealthAsync runs a count query to confirm the table can be reached and reports how
 * long it took.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingestor for the internal RollingStocks catalog.
/// Serves as the authoritative source of truth for rolling stock data.
/// </summary>
public class NorraTiaInventoryIngestor : IProductDataIngestor
{
    /// <summary>
    /// Database context used by the fetch and health-check queries; NormalizeAsync works only from
    /// the batch JSON and does not use it.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<NorraTiaInventoryIngestor> _logger;

    /// <summary>
    /// Stamped onto every batch and record this ingestor produces, so downstream stages can tell
    /// internal rows from external ones.
    /// </summary>
    public string SourceName => "Internal";
    public DataSourceType SourceType => DataSourceType.Internal;

    public NorraTiaInventoryIngestor(
        IApplicationDbContext context,
        ILogger<NorraTiaInventoryIngestor> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<RawDataBatch> FetchDataAsync(
        IngestionContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching data from internal RollingStocks table");

            // Query RollingStocks from internal inventory
            // Filter by search query if provided; exclude soft-deleted records
            var query = _context.RollingStocks
                .Where(r => r.DeletedAt == null);

            // Null, empty and whitespace-only queries all mean no filter, so every non-deleted row
            // is eligible.
            if (!string.IsNullOrWhiteSpace(context.Query))
            {
                // Both the term and each column are lowercased, which makes the match
                // case-insensitive; a row qualifies if any one of the five text columns contains
                // the term.
                var searchTerm = context.Query.ToLower();
                query = query.Where(r =>
                    r.Name.ToLower().Contains(searchTerm) ||
                    r.Manufacturer.ToLower().Contains(searchTerm) ||
                    r.ModelNumber.ToLower().Contains(searchTerm) ||
                    r.RoadName.ToLower().Contains(searchTerm) ||
                    r.ReportingMark.ToLower().Contains(searchTerm));
            }

            // Apply pagination
            query = query
                .Skip(context.PageNumber * context.PageSize)
                .Take(context.PageSize);

            // The filter, skip and take are composed first so the database runs a single query.
            // PageNumber is zero-based: PageNumber 2 with PageSize 20 skips 40 rows and returns at
            // most 20.
            var items = await query.ToListAsync(cancellationToken);

            _logger.LogInformation("Fetched {Count} items from internal inventory", items.Count);

            // Serialize to JSON for storage in RawProductData
            var json = JsonSerializer.Serialize(items, new JsonSerializerOptions
            {
                ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
                WriteIndented = false
            });

            // RecordCount is the size of this page, not the total number of matching rows. A null
            // Query is stored as an empty string so the metadata holds no null values.
            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = json,
                RecordCount = items.Count,
                FetchedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, string>
                {
                    { "Query", context.Query ?? "" },
                    { "PageNumber", context.PageNumber.ToString() },
                    { "PageSize", context.PageSize.ToString() },
                    { "Source", "RollingStocks table" }
                }
            };
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown unchanged, so callers still see the original
            // database or serialization error.
            _logger.LogError(ex, "Error fetching from internal RollingStocks table");
            throw;
        }
    }

    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(
        RawDataBatch rawData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A batch without JSON returns an empty sequence here instead of reaching the
            // deserializer and throwing.
            if (string.IsNullOrWhiteSpace(rawData.Json))
            {
                _logger.LogWarning("Empty JSON data from internal inventory");
                return Enumerable.Empty<ProductDataRecord>();
            }

            // The JSON comes from FetchDataAsync above, so it deserializes straight back to
            // RollingStock, through its non-public setters too (the entity sets nothing publicly).
            // IgnoreCycles during serialization writes looped navigation references as null, and
            // they come back that way.
            var items = JsonSerializer.Deserialize<List<RollingStock>>(
                rawData.Json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { IncludeNonPublicSetters } }
                });

            // JSON "null" deserializes to null and "[]" to an empty list; both end normalization
            // with an empty result.
            if (items == null || !items.Any())
            {
                _logger.LogWarning("No rolling stocks to normalize from internal inventory");
                return Enumerable.Empty<ProductDataRecord>();
            }

            var normalized = new List<ProductDataRecord>();

            foreach (var item in items)
            {
                // On cancellation the loop stops and returns the records mapped so far instead of
                // throwing.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // A failure mapping one entity is logged with its Id and skipped, so one bad
                    // row does not discard the rest of the batch.
                    var productData = MapRollingStockToProductData(item);
                    normalized.Add(productData);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to map RollingStock {Id} to ProductDataRecord",
                        item.Id);
                }
            }

            _logger.LogInformation("Normalized {Count} internal inventory items to ProductDataRecord format",
                normalized.Count);

            // The work is synchronous; Task.FromResult only satisfies the async interface.
            return await Task.FromResult(normalized);
        }
        catch (Exception ex)
        {
            // Errors outside the per-item loop, such as malformed JSON, are logged and rethrown.
            _logger.LogError(ex, "Error normalizing internal inventory data");
            throw;
        }
    }

    public async Task<IngestionHealthStatus> CheckHealthAsync(
        CancellationToken cancellationToken = default)
    {
        // Started before the query, so ResponseTimeMs covers the full database round trip on both
        // the success path and the failure path.
        var stopwatch = Stopwatch.StartNew();

        // The count value is discarded; a query that completes without throwing is what marks the
        // source healthy.
        try
        {
            // Simple health check: verify we can query the RollingStocks table
            await _context.RollingStocks
                .Where(r => r.DeletedAt == null)
                .CountAsync(cancellationToken);

            stopwatch.Stop();

            // LastSuccessfulFetch is set to the check time, because a successful query stands in
            // for a successful fetch.
            return new IngestionHealthStatus
            {
                IsHealthy = true,
                SourceName = SourceName,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                LastSuccessfulFetch = DateTime.UtcNow,
                CheckedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, becomes an unhealthy status carrying its
            // message rather than being propagated.
            stopwatch.Stop();
            _logger.LogError(ex, "Internal inventory health check failed");

            return new IngestionHealthStatus
            {
                IsHealthy = false,
                SourceName = SourceName,
                ErrorMessage = ex.Message,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                CheckedAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Resolver modifier applied to each type's contract as it is built. For each JSON property the
    /// default resolver left without a setter, it looks up the underlying CLR property. If that
    /// property has a set accessor of any accessibility, it installs a delegate that calls the
    /// accessor through reflection. Properties with no set accessor at all get no setter and stay
    /// unset after deserialization.
    /// </summary>
    private static void IncludeNonPublicSetters(JsonTypeInfo typeInfo)
    {
        foreach (var property in typeInfo.Properties)
            if (property.Set is null && property.AttributeProvider is PropertyInfo { SetMethod: { } setter })
                property.Set = (target, value) => setter.Invoke(target, new[] { value });
    }

    /// <summary>
    /// Maps a RollingStock entity to a normalized ProductDataRecord.
    /// This enables reconciliation between internal inventory and external sources.
    /// </summary>
    private ProductDataRecord MapRollingStockToProductData(RollingStock item)
    {
        // Always null, so records from this source never carry an image.
        string? imageUrl = null;
        
        // Fields with no entity equivalent, such as barcode, prices and URLs, stay null, while
        // availability and confidence are fixed values. In ExtendedAttributes, nullable entity
        // values become empty strings so every value is non-null, and the subType key is read from
        // LegacySubType.
        return new ProductDataRecord
        {
            // Identifiers
            ExternalId = item.Id.ToString(),
            SourceSystem = SourceName,
            SourceType = SourceType,

            // Basic Info
            ManufacturerName = item.Manufacturer,
            ProductName = item.Name,
            CatalogNumber = item.ModelNumber,
            UpcBarcode = null, // Not tracked in RollingStock

            // Specifications
            Scale = item.Scale,
            RoadName = item.RoadName,
            RoadNumber = item.RoadNumber,

            // Pricing
            CurrentPrice = null,
            Msrp = null,
            Currency = "USD",
            PriceAsOf = null,

            // Availability
            IsAvailable = true, // If it's in our library, it's available

            // Media
            ImageUrl = imageUrl,
            SourceUrl = null,

            // Quality Metrics
            ConfidenceScore = 100, // We own this data
            CompletenessScore = CalculateCompleteness(item),

            FetchedAt = DateTime.UtcNow,

            // Extended Metadata - preserve all original RollingStock metadata
            ExtendedAttributes = new Dictionary<string, object>
            {
                { "rollingStockId", item.Id.ToString() },
                { "organizationId", item.OrganizationId.ToString() },
                { "type", item.Type.ToString() },
                { "aarType", item.AarType ?? "" },
                { "subType", item.LegacySubType ?? "" },
                { "era", item.Era ?? "" },
                { "class", item.Class ?? "" },
                { "wheelArrangement", item.WheelArrangement ?? "" },
                { "couplerType", item.CouplerType ?? "" },
                { "yearManufactured", item.YearManufactured?.ToString() ?? "" },
                { "hasPrototypeMatch", item.HasPrototypeMatch.ToString() },
                { "prototypeMatchConfidence", item.PrototypeMatchConfidence?.ToString() ?? "" }
            }
        };
    }

    /// <summary>
    /// The weights add up to exactly 100, so filledFields is already the percentage. For example,
    /// filling Manufacturer, Name, ModelNumber and Scale and nothing else gives 15+15+10+10 = 50 of
    /// 100, a score of 50. Whitespace-only strings count as empty. HasPrototypeMatch scores only
    /// when true, so a false value counts the same as a missing one.
    /// </summary>
    private int CalculateCompleteness(RollingStock item)
    {
        // Score based on how many optional fields are populated
        var totalFields = 0;
        var filledFields = 0;

        // Basic fields (required for MVP)
        totalFields += 15; // Manufacturer
        if (!string.IsNullOrWhiteSpace(item.Manufacturer)) filledFields += 15;

        totalFields += 15; // Name
        if (!string.IsNullOrWhiteSpace(item.Name)) filledFields += 15;

        // Specification fields (important but not critical)
        totalFields += 10; // ModelNumber
        if (!string.IsNullOrWhiteSpace(item.ModelNumber)) filledFields += 10;

        totalFields += 10; // Scale
        if (!string.IsNullOrWhiteSpace(item.Scale)) filledFields += 10;

        totalFields += 10; // RoadName
        if (!string.IsNullOrWhiteSpace(item.RoadName)) filledFields += 10;

        totalFields += 8;  // ReportingMark
        if (!string.IsNullOrWhiteSpace(item.ReportingMark)) filledFields += 8;

        totalFields += 7;  // RoadNumber
        if (!string.IsNullOrWhiteSpace(item.RoadNumber)) filledFields += 7;

        // Extended fields (nice to have)
        totalFields += 5;  // AarType
        if (!string.IsNullOrWhiteSpace(item.AarType)) filledFields += 5;

        totalFields += 5;  // SubType
        if (!string.IsNullOrWhiteSpace(item.LegacySubType)) filledFields += 5;

        totalFields += 5;  // Era
        if (!string.IsNullOrWhiteSpace(item.Era)) filledFields += 5;

        totalFields += 5;  // YearManufactured
        if (item.YearManufactured.HasValue) filledFields += 5;

        totalFields += 5;  // HasPrototypeMatch
        if (item.HasPrototypeMatch) filledFields += 5;

        // Ensure totalFields is never 0 to prevent division by zero
        if (totalFields == 0)
            return 0;

        // Return percentage (0-100)
        return (int)((decimal)filledFields / totalFields * 100);
    }
}
