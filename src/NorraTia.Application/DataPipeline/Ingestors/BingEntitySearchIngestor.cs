/*
 * Queries Bing's v7.0 entities endpoint with a search term and turns the returned entities into
 * product records. FetchDataAsync sends a GET with the subscription key through the "BingSearch"
 * named client and keeps the raw body and the number of entities.value items. Any non-success
 * status or exception gives an empty batch instead of an error. NormalizeAsync skips batches with
 * no Json or a zero count and passes each entity to ParseEntity. ParseEntity reads the name, URL,
 * thumbnail, first type hint and a manufacturer taken from trademarked rule text, then scores the
 * record. CheckHealthAsync runs FetchDataAsync with a test query.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingests product information from Microsoft Bing Entity Search API
/// Identifies and enriches products/entities with metadata from the web
/// </summary>
public class BingEntitySearchIngestor : IProductDataIngestor
{
    /// <summary>
    /// Requests go through the named "BingSearch" client, so its registered configuration applies
    /// to every fetch.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Injected directly rather than through IOptions; supplies the base URL and the subscription
    /// key.
    /// </summary>
    private readonly BingSearchSettings _settings;
    private readonly ILogger<BingEntitySearchIngestor> _logger;

    public string SourceName => "BingEntitySearch";
    public DataSourceType SourceType => DataSourceType.Ecommerce;

    public BingEntitySearchIngestor(
        IHttpClientFactory httpClientFactory,
        BingSearchSettings settings,
        ILogger<BingEntitySearchIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Never throws: HTTP failures and exceptions, cancellation included, all come back as a batch
    /// with no Json and RecordCount 0.
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient("BingSearch");

            // A null query is sent as an empty q, and the market is always en-US.
            var query = Uri.EscapeDataString(context.Query ?? "");
            var url = $"{_settings.BaseUrl}/v7.0/entities?q={query}&mkt=en-US";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Bing authenticates with the Ocp-Apim-Subscription-Key header alone, so no host
            // header is sent.
            request.Headers.Add("Ocp-Apim-Subscription-Key", _settings.ApiKey);

            _logger.LogInformation("Fetching entity data from Bing: {Query}", context.Query);

            var response = await httpClient.SendAsync(request, cancellationToken);

            // Returning an empty batch means NormalizeAsync yields nothing and CheckHealthAsync
            // reports "No data returned" for this status.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Bing Entity Search returned {StatusCode}", response.StatusCode);
                return new RawDataBatch { SourceName = SourceName, RecordCount = 0 };
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // Parse failures count as 0, which later makes NormalizeAsync skip the body entirely.
            var recordCount = CountEntities(content);

            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = content,
                RecordCount = recordCount,
                FetchedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // Swallows the exception after logging, so callers see only an empty batch.
            _logger.LogError(ex, "Error fetching from Bing Entity Search");
            return new RawDataBatch { SourceName = SourceName, RecordCount = 0 };
        }
    }

    /// <summary>
    /// Never throws: errors are logged, and whatever records were collected before the failure are
    /// returned.
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default)
    {
        // A RecordCount of 0 also skips parsing, even when Json is present.
        if (string.IsNullOrEmpty(rawData.Json) || rawData.RecordCount == 0)
            return Enumerable.Empty<ProductDataRecord>();

        var records = new List<ProductDataRecord>();

        try
        {
            using var document = JsonDocument.Parse(rawData.Json);
            var root = document.RootElement;

            // The entities wrapper or its value array can be absent from a response; either case
            // gives an empty list.
            if (!root.TryGetProperty("entities", out var entitiesObj))
                return records;

            if (!entitiesObj.TryGetProperty("value", out var entitiesArray))
                return records;

            // A value that is not an array throws here and is caught below, which returns an empty
            // list.
            foreach (var entity in entitiesArray.EnumerateArray())
            {
                var record = ParseEntity(entity);
                if (record != null)
                    records.Add(record);
            }

            _logger.LogInformation("Normalized {Count} entities from Bing", records.Count);
        }
        catch (Exception ex)
        {
            // Logged only; the method still returns the list below.
            _logger.LogError(ex, "Error normalizing Bing entity data");
        }

        return records;
    }

    /// <summary>
    /// Fetch returns a batch without Json after an HTTP error or exception, so IsHealthy is true only
    /// when a response body was received. The response time is always 0.
    /// </summary>
    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs a live search for "test", so each health check costs one API call.
            var context = new IngestionContext { Query = "test", PageSize = 1 };
            var result = await FetchDataAsync(context, cancellationToken);

            return new IngestionHealthStatus
            {
                IsHealthy = !string.IsNullOrEmpty(result.Json),
                SourceName = SourceName,
                ErrorMessage = !string.IsNullOrEmpty(result.Json) ? null : "No data returned",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = 0
            };
        }
        catch (Exception ex)
        {
            // FetchDataAsync catches its own exceptions and returns an empty batch, so they never
            // reach this catch.
            return new IngestionHealthStatus
            {
                IsHealthy = false,
                SourceName = SourceName,
                ErrorMessage = $"Health check failed: {ex.Message}",
                CheckedAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Returns the length of entities.value, or 0 when that path is missing, is not an array, or
    /// the JSON does not parse.
    /// </summary>
    private int CountEntities(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.TryGetProperty("entities", out var entitiesObj) &&
                entitiesObj.TryGetProperty("value", out var entitiesArray))
            {
                return entitiesArray.GetArrayLength();
            }
        }
        catch { }

        return 0;
    }

    /// <summary>
    /// Returns null when reading any field throws, which makes NormalizeAsync skip that entity.
    /// </summary>
    private ProductDataRecord? ParseEntity(JsonElement entity)
    {
        try
        {
            // A missing name makes GetProperty throw, and the entity is dropped; a JSON null name
            // becomes "Unknown".
            var name = entity.GetProperty("name").GetString() ?? "Unknown";
            var description = entity.TryGetProperty("description", out var descProp)
                ? descProp.GetString()
                : null;

            var url = entity.TryGetProperty("url", out var urlProp)
                ? urlProp.GetString()
                : null;

            // The image comes only from the nested image.thumbnailUrl; an image without one leaves
            // ImageUrl null.
            var image = entity.TryGetProperty("image", out var imgObj) &&
                        imgObj.TryGetProperty("thumbnailUrl", out var thumbProp)
                ? thumbProp.GetString()
                : null;

            // Takes the first type hint; ConfidenceScore below depends on it being exactly
            // "Product".
            var entityType = "Unknown";
            if (entity.TryGetProperty("entityPresentationInfo", out var info) &&
                info.TryGetProperty("entityTypeHints", out var types) &&
                types.GetArrayLength() > 0)
            {
                entityType = types[0].GetString() ?? "Unknown";
            }

            // Extract manufacturer from trademarked contractual rule text if available
            string? manufacturer = null;
            // Uses the full text of the first rule that contains ® or ™. For example, "Acme®
            // Trains" becomes the manufacturer name. Without such a rule it stays null.
            if (entity.TryGetProperty("contractualRules", out var rulesArray))
            {
                foreach (var rule in rulesArray.EnumerateArray())
                {
                    if (rule.TryGetProperty("text", out var textProp))
                    {
                        var text = textProp.GetString();
                        if (text?.Contains("®") == true || text?.Contains("™") == true)
                        {
                            manufacturer = text;
                            break;
                        }
                    }
                }
            }

            // Entities without a URL get a new Guid as ExternalId on every run, so the same entity
            // gets a different id each time. Confidence is 85 for a "Product" type and 70 for
            // anything else.
            return new ProductDataRecord
            {
                ExternalId = url ?? Guid.NewGuid().ToString(),
                SourceSystem = SourceName,
                SourceUrl = url,
                SourceType = SourceType,
                ProductName = name,
                ManufacturerName = manufacturer,
                ImageUrl = image,
                ExtendedAttributes = new Dictionary<string, object?>
                {
                    { "data_source", "BingEntitySearch" },
                    { "entity_type", entityType },
                    { "search_relevance", "high" }
                },
                ConfidenceScore = entityType == "Product" ? 85 : 70,
                CompletenessScore = CalculateCompleteness(name, url, image),
                FetchedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse entity");
            return null;
        }
    }

    /// <summary>
    /// Weights add up to 100: name 60, URL 25, image 15. Example: a name and URL without an image
    /// give 85.
    /// </summary>
    private int CalculateCompleteness(string name, string? url, string? image)
    {
        int score = 0;
        if (!string.IsNullOrEmpty(name)) score += 60;
        if (!string.IsNullOrEmpty(url)) score += 25;
        if (!string.IsNullOrEmpty(image)) score += 15;
        return score;
    }
}
