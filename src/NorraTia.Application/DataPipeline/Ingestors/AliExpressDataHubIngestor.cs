/*
 * Pulls AliExpress product search results through a RapidAPI host and turns them into scored
 * product records. FetchDataAsync builds a search URL from the context's query and page, sends a
 * GET with the RapidAPI key and host headers, and returns the raw body with the number of items
 * under result.resultList and metadata about the request. NormalizeAsync parses that body again,
 * walks the same array and passes each item to ParseProduct. ParseProduct drops items without an
 * id or title and derives price, rating, confidence, completeness and a fingerprint.
 * CheckHealthAsync sends a fixed test search and reports the status and elapsed time.
 * NormalizeAsync reads only the batch's Json, so it needs a batch from FetchDataAsync.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;
using System.Globalization;
using System.Text.Json;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingests product data from AliExpress DataHub via RapidAPI.
/// </summary>
public class AliExpressDataHubIngestor : IProductDataIngestor
{
    /// <summary>
    /// Creates a new client for each fetch and health check, so the timeout can be set on each
    /// client before its first request.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read once from IOptions at construction; holds the API key used for every request and the
    /// DataHub host, base URL and timeout.
    /// </summary>
    private readonly RapidApiSettings _settings;
    private readonly ILogger<AliExpressDataHubIngestor> _logger;

    /// <summary>
    /// Stamped on every batch and record as the source, so it has to stay stable for anything that
    /// groups records by source.
    /// </summary>
    public string SourceName => "AliExpress-DataHub";
    public DataSourceType SourceType => DataSourceType.Ecommerce;

    public AliExpressDataHubIngestor(
        IHttpClientFactory httpClientFactory,
        IOptions<RapidApiSettings> settings,
        ILogger<AliExpressDataHubIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Throws on failure: HTTP errors come out wrapped in InvalidOperationException and anything
    /// else is rethrown after logging.
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching data from AliExpress DataHub for query: {Query}", context.Query);

            // A null query falls back to a default search term inside BuildRequestUrl, while the
            // metadata below stores an empty string for it.
            var requestUrl = BuildRequestUrl(context);
            var httpClient = _httpClientFactory.CreateClient();
            // The timeout comes from settings in seconds and must be set before SendAsync, since
            // HttpClient rejects changes once a request has started.
            httpClient.Timeout = TimeSpan.FromSeconds(_settings.AliExpressDataHub.TimeoutSeconds);

            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.AliExpressDataHub.Host);

            var response = await httpClient.SendAsync(request, cancellationToken);
            // A non-success status throws HttpRequestException here, which the first catch wraps.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // Parses the body a second time only to count items; malformed JSON yields 0 here
            // instead of throwing, so the fetch still succeeds.
            var recordCount = CountRecordsInJson(json);

            _logger.LogInformation("Fetched {Count} items from AliExpress DataHub", recordCount);

            // The metadata keeps the exact URL, including the escaped query and page, so a batch
            // can be traced back to its request.
            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = json,
                RecordCount = recordCount,
                FetchedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, string>
                {
                    { "ApiUrl", requestUrl },
                    { "Query", context.Query ?? "" },
                    { "PageNumber", context.PageNumber.ToString() },
                    { "RapidApiHost", _settings.AliExpressDataHub.Host }
                }
            };
        }
        catch (HttpRequestException ex)
        {
            // The original exception is kept as the inner exception. A client timeout surfaces as
            // TaskCanceledException, which skips this catch and is rethrown unchanged by the next
            // one.
            _logger.LogError(ex, "HTTP error fetching from AliExpress DataHub");
            throw new InvalidOperationException($"Failed to fetch from AliExpress DataHub: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from AliExpress DataHub");
            throw;
        }
    }

    /// <summary>
    /// Unlike the fetch count, a body that is not valid JSON throws here, and the error propagates
    /// to the caller.
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Normalizing {Count} items from AliExpress DataHub", rawData.RecordCount);

            // Null or empty Json gives an empty result without parsing.
            if (string.IsNullOrEmpty(rawData.Json))
            {
                _logger.LogWarning("No JSON data to normalize");
                return Enumerable.Empty<ProductDataRecord>();
            }

            var jsonDoc = JsonDocument.Parse(rawData.Json);
            var records = new List<ProductDataRecord>();

            // AliExpress DataHub response structure
            if (jsonDoc.RootElement.TryGetProperty("result", out var resultElement) &&
                resultElement.TryGetProperty("resultList", out var itemsArray))
            {
                // Items that fail to parse are skipped one by one. A resultList that is not an
                // array makes EnumerateArray throw, and the whole call fails.
                foreach (var item in itemsArray.EnumerateArray())
                {
                    var record = ParseProduct(item);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }
            }

            _logger.LogInformation("Normalized {Count} products from AliExpress DataHub", records.Count);
            // All work is synchronous; the finished list is only wrapped in a completed task.
            return await Task.FromResult(records);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing AliExpress DataHub data");
            throw;
        }
    }

    /// <summary>
    /// Returns null both when id or title is missing and when reading any field throws, so one bad
    /// item never stops the batch.
    /// </summary>
    private ProductDataRecord? ParseProduct(JsonElement item)
    {
        // productId must be a JSON integer and productTitle a JSON string; any other kind makes
        // GetInt64 or GetString throw, and the catch drops the item.
        try
        {
            // AliExpress product structure
            var productId = item.TryGetProperty("productId", out var id) ? id.GetInt64().ToString() : null;
            var productTitle = item.TryGetProperty("productTitle", out var title) ? title.GetString() : null;

            if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(productTitle))
                return null;

            var productImage = item.TryGetProperty("productMainImageUrl", out var img) ? img.GetString() : null;
            var productUrl = item.TryGetProperty("productDetailUrl", out var url) ? url.GetString() : null;

            // Price - AliExpress uses salePrice
            decimal? price = null;
            // salePrice has to be a JSON string. A numeric salePrice makes GetString throw and
            // drops the whole item instead of only leaving price null.
            if (item.TryGetProperty("salePrice", out var priceEl))
            {
                // Strips a "$" sign and a "US " prefix before parsing, so "US $12.99" becomes
                // 12.99. Any other currency text leaves price null. Parsing uses the invariant
                // culture's number format.
                if (decimal.TryParse(priceEl.GetString()?.Replace("$", "").Replace("US ", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var p))
                    price = p;
            }

            // Seller information
            var sellerName = item.TryGetProperty("sellerName", out var seller) ? seller.GetString() : null;

            // Rating (sometimes available)
            decimal? rating = null;
            // evaluateScore is read as a string too: unparseable text leaves rating null, while a
            // JSON number throws and drops the item.
            if (item.TryGetProperty("evaluateScore", out var ratingEl) && decimal.TryParse(ratingEl.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var r))
                rating = r;

            // With seller, image, price 12.99 and rating 4.7, confidence is 1.0, so
            // ConfidenceScore is 100 and CompletenessScore is 100. Without a rating it is 0.8 and
            // 75.
            return new ProductDataRecord
            {
                ExternalId = productId,
                SourceSystem = SourceName,
                ProductName = productTitle,
                ManufacturerName = sellerName,
                CurrentPrice = price,
                ImageUrl = productImage,
                SourceUrl = productUrl,
                FetchedAt = DateTime.UtcNow,

                // AliExpress confidence/completeness
                ConfidenceScore = (int)(CalculateConfidence(rating, sellerName, productImage, price) * 100),
                CompletenessScore = (int)CalculateCompleteness(
                    !string.IsNullOrEmpty(sellerName),
                    !string.IsNullOrEmpty(productImage),
                    price.HasValue,
                    rating.HasValue),

                // Deduplication fingerprint
                Fingerprint = GenerateFingerprint(productTitle, sellerName, productId),
            };
        }
        catch (Exception ex)
        {
            // A warning rather than an error, because returning null only skips this item.
            _logger.LogWarning(ex, "Failed to parse AliExpress product");
            return null;
        }
    }

    /// <summary>
    /// Example: query "lego set" on page 2 gives {BaseUrl}/item_search?q=lego%20set&amp;page=2.
    /// Only a null query becomes "model train"; an empty string stays empty.
    /// </summary>
    private string BuildRequestUrl(IngestionContext context)
    {
        // Parameters: q (query), page (page number)

        var query = Uri.EscapeDataString(context.Query ?? "model train");
        var page = context.PageNumber;

        return $"{_settings.AliExpressDataHub.BaseUrl}/item_search?q={query}&page={page}";
    }

    /// <summary>
    /// Returns the length of result.resultList, or 0 when that path is missing, is not an array, or
    /// the text does not parse.
    /// </summary>
    private int CountRecordsInJson(string json)
    {
        try
        {
            var jsonDoc = JsonDocument.Parse(json);
            if (jsonDoc.RootElement.TryGetProperty("result", out var result) &&
                result.TryGetProperty("resultList", out var items))
            {
                return items.GetArrayLength();
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Starts at 0.5 and adds 0.2 for a rating of at least 4.5 and 0.1 each for a seller, an image
    /// and a positive price. The total tops out at exactly 1.0. Example: seller and price only give
    /// 0.7.
    /// </summary>
    private decimal CalculateConfidence(decimal? rating, string? seller, string? imageUrl, decimal? price)
    {
        decimal confidence = 0.5m; // Base confidence for AliExpress

        if (rating.HasValue && rating >= 4.5m) confidence += 0.2m;
        if (!string.IsNullOrEmpty(seller)) confidence += 0.1m;
        if (!string.IsNullOrEmpty(imageUrl)) confidence += 0.1m;
        if (price.HasValue && price > 0) confidence += 0.1m;

        return Math.Min(confidence, 1.0m);
    }

    /// <summary>
    /// Each flag is worth 25 points. Casting to decimal before the division keeps the fraction, so
    /// 3 of 4 gives 75 rather than 0. The array always has 4 entries, so there is no division by
    /// zero.
    /// </summary>
    private decimal CalculateCompleteness(bool hasManufacturer, bool hasImage, bool hasPrice, bool hasRating)
    {
        var fields = new[] { hasManufacturer, hasImage, hasPrice, hasRating };
        return (decimal)fields.Count(f => f) / fields.Length * 100;
    }

    /// <summary>
    /// Lowercases "title|seller|productId" and Base64-encodes its UTF-8 bytes, so a null seller
    /// gives "title||id". Titles that differ only in case get the same fingerprint.
    /// </summary>
    private string GenerateFingerprint(string title, string? seller, string productId)
    {
        var key = $"{title}|{seller}|{productId}".ToLowerInvariant();
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(key));
    }

    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // Captured before the try so that the catch can also report the elapsed time.
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Checking AliExpress DataHub health...");

            // Test with a minimal request
            var testUrl = _settings.AliExpressDataHub.BaseUrl + "/item_search?q=test&page=1";
            // Uses a fixed 10-second timeout rather than the configured one.
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var request = new HttpRequestMessage(HttpMethod.Get, testUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.AliExpressDataHub.Host);

            var response = await httpClient.SendAsync(request, cancellationToken);
            // Measured right after SendAsync, before any error body is read below.
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("AliExpress DataHub health check passed ({ResponseTime}ms)", responseTime);
                return new IngestionHealthStatus
                {
                    IsHealthy = true,
                    SourceName = SourceName,
                    ResponseTimeMs = (long)responseTime,
                    CheckedAt = DateTime.UtcNow,
                    LastSuccessfulFetch = DateTime.UtcNow
                };
            }
            else
            {
                // The error body goes into ErrorMessage unchanged, whatever its length.
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("AliExpress DataHub health check failed: {StatusCode}", response.StatusCode);
                return new IngestionHealthStatus
                {
                    IsHealthy = false,
                    SourceName = SourceName,
                    ErrorMessage = $"HTTP {response.StatusCode}: {errorContent}",
                    ResponseTimeMs = (long)responseTime,
                    CheckedAt = DateTime.UtcNow
                };
            }
        }
        catch (Exception ex)
        {
            // Every exception, including timeout and cancellation, becomes an unhealthy status
            // instead of propagating.
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogError(ex, "AliExpress DataHub health check failed");
            return new IngestionHealthStatus
            {
                IsHealthy = false,
                SourceName = SourceName,
                ErrorMessage = ex.Message,
                ResponseTimeMs = (long)responseTime,
                CheckedAt = DateTime.UtcNow
            };
        }
    }
}
