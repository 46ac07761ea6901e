/*
 * Queries the Rainforest search API through RapidAPI and converts its "search_results" array into
 * normalized product records. FetchDataAsync builds the search URL from the ingestion context and
 * sends it with the RapidAPI key and host headers. It stores the raw response body in a
 * RawDataBatch together with a counted record total. NormalizeAsync parses that body again and
 * passes each result element to ParseAmazonProduct, which drops items without an asin or title and
 * scores the rest with CalculateConfidence and CalculateCompleteness. CheckHealthAsync sends a
 * fixed test search and reports reachability and timing without throwing.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingestor for Amazon Rainforest API via RapidAPI
/// Fetches model railroad products from Amazon
/// </summary>
public class RainforestApiIngestor : IProductDataIngestor
{
    /// <summary>
    /// A client is created from the factory on each call instead of being held, so each request
    /// gets its own Timeout setting.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Holds the API key, Rainforest host, base URL and timeout, which both the fetch and the
    /// health check use.
    /// </summary>
    private readonly RapidApiSettings _settings;
    private readonly ILogger<RainforestApiIngestor> _logger;

    public string SourceName => "Amazon-Rainforest";
    public DataSourceType SourceType => DataSourceType.Amazon;

    public RainforestApiIngestor(
        IHttpClientFactory httpClientFactory,
        IOptions<RapidApiSettings> settings,
        ILogger<RainforestApiIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
        _logger = logger;
    }

    public async Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching data from Rainforest API for query: {Query}", context.Query);

            var requestUrl = BuildRainforestApiUrl(context);
            var httpClient = _httpClientFactory.CreateClient();
            // When this timeout expires, HttpClient throws a TaskCanceledException. That is not an
            // HttpRequestException, so it reaches the general catch below and is rethrown without
            // wrapping.
            httpClient.Timeout = TimeSpan.FromSeconds(_settings.Rainforest.TimeoutSeconds);

            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.Rainforest.Host);

            var response = await httpClient.SendAsync(request, cancellationToken);
            // A non-success status throws HttpRequestException here, and the first catch block
            // wraps it.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // The count comes from the body's search_results array and is 0 when the body cannot
            // be parsed; the raw body is stored either way.
            var recordCount = CountRecordsInJson(json);

            _logger.LogInformation("Fetched {Count} items from Rainforest API (Amazon)", recordCount);

            // The request URL is recorded in the metadata. The API key is sent only as a header,
            // so the URL does not contain it.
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
                    { "PageSize", context.PageSize.ToString() },
                    { "RapidApiHost", _settings.Rainforest.Host }
                }
            };
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "HTTP error fetching from Rainforest API");
            // Rethrown as InvalidOperationException with the original as the inner exception, so
            // transport errors and status errors reach callers as one exception type.
            throw new InvalidOperationException($"Failed to fetch from Rainforest API: {httpEx.Message}", httpEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from Rainforest API");
            throw;
        }
    }

    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Normalizing {Count} items from Rainforest API", rawData.RecordCount);

            // Only null or empty bodies are caught here. A whitespace-only or malformed body makes
            // JsonDocument.Parse throw, and that error is logged and rethrown.
            if (string.IsNullOrEmpty(rawData.Json))
            {
                _logger.LogWarning("No JSON data to normalize");
                return Enumerable.Empty<ProductDataRecord>();
            }

            using var doc = JsonDocument.Parse(rawData.Json);
            var normalized = new List<ProductDataRecord>();

            // Rainforest API returns results in "search_results" array
            if (doc.RootElement.TryGetProperty("search_results", out var results))
            {
                foreach (var item in results.EnumerateArray())
                {
                    // Items that ParseAmazonProduct cannot read come back as null and are dropped,
                    // so normalized can hold fewer records than RecordCount.
                    var record = ParseAmazonProduct(item);
                    if (record != null)
                        normalized.Add(record);
                }
            }

            _logger.LogInformation("Normalized {Count} products from Rainforest API", normalized.Count);
            return await Task.FromResult(normalized);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing Rainforest API data");
            throw;
        }
    }

    /// <summary>
    /// asin and title are required: GetProperty throws when either is missing. That exception, like
    /// any other here, is logged and turned into null, so the item is skipped. Optional fields that
    /// are absent stay null.
    /// </summary>
    private ProductDataRecord? ParseAmazonProduct(JsonElement item)
    {
        try
        {
            var asin = item.GetProperty("asin").GetString();
            var title = item.GetProperty("title").GetString();

            if (string.IsNullOrEmpty(asin) || string.IsNullOrEmpty(title))
                return null;

            // If image or link is present but is neither a string nor JSON null, GetString throws
            // and the whole item is dropped.
            var imageUrl = item.TryGetProperty("image", out var img) ? img.GetString() : null;
            var url = item.TryGetProperty("link", out var link) ? link.GetString() : null;

            decimal? currentPrice = null;
            // Price accepts two shapes, either an object with a value member such as {"value":
            // 24.99} or a bare number. Any other shape leaves the price null.
            if (item.TryGetProperty("price", out var priceObj))
            {
                if (priceObj.ValueKind == JsonValueKind.Object && priceObj.TryGetProperty("value", out var priceVal))
                    currentPrice = priceVal.GetDecimal();
                else if (priceObj.ValueKind == JsonValueKind.Number)
                    currentPrice = priceObj.GetDecimal();
            }

            var manufacturer = item.TryGetProperty("brand", out var brand) ? brand.GetString() : null;

            decimal? rating = null;
            // Only numeric ratings count; a rating sent as a string is ignored.
            if (item.TryGetProperty("rating", out var rat) && rat.ValueKind == JsonValueKind.Number)
                rating = rat.GetDecimal();

            // Example: rating 4.5, a brand, an image and price 24.99 give confidence
            // 0.5+0.2+0.1+0.1+0.1 = 1.0 and completeness 4 of 4 = 100. With a brand and an image
            // but no rating or price, confidence is 0.7 and completeness is 50.
            var confidence = CalculateConfidence(rating, manufacturer, imageUrl, currentPrice);
            var completeness = CalculateCompleteness(
                !string.IsNullOrEmpty(manufacturer),
                !string.IsNullOrEmpty(imageUrl),
                currentPrice.HasValue,
                rating.HasValue);

            // Confidence is stored as a truncated int percentage, so 0.7 becomes 70.
            return new ProductDataRecord
            {
                ExternalId = asin,
                SourceSystem = SourceName,
                ProductName = title,
                ManufacturerName = manufacturer,
                CurrentPrice = currentPrice,
                ImageUrl = imageUrl,
                SourceUrl = url,
                FetchedAt = DateTime.UtcNow,
                ConfidenceScore = (int)(confidence * 100),
                CompletenessScore = (int)completeness,
                Fingerprint = GenerateFingerprint(title, manufacturer, asin)
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse Amazon product from Rainforest API");
            return null;
        }
    }

    /// <summary>
    /// A null Query falls back to a fixed default term, while an empty string is sent as an empty
    /// term. The term is URL-escaped, PageNumber is passed unchanged as the page parameter, and
    /// PageSize is not sent.
    /// </summary>
    private string BuildRainforestApiUrl(IngestionContext context)
    {
        var baseUrl = _settings.Rainforest.BaseUrl;
        var searchTerm = Uri.EscapeDataString(context.Query ?? "model train");
        var page = context.PageNumber;
        return $"{baseUrl}/request?type=search&amazon_domain=amazon.com&search_term={searchTerm}&page={page}";
    }

    /// <summary>
    /// Any parse failure, or a missing search_results property, produces 0.
    /// </summary>
    private int CountRecordsInJson(string json)
    {
        try
        {
            var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("search_results", out var results))
                return results.GetArrayLength();
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Starts at 0.5 and adds 0.2 for a rating of at least 4.0, plus 0.1 each for a brand, an image
    /// and a positive price. The bonuses total exactly 0.5, so the result stays between 0.5 and
    /// 1.0. Ratings below 4.0 add nothing, and a price of zero counts as absent.
    /// </summary>
    private decimal CalculateConfidence(decimal? rating, string? manufacturer, string? imageUrl, decimal? price)
    {
        decimal confidence = 0.5m;
        if (rating.HasValue && rating.Value >= 4.0m) confidence += 0.2m;
        if (!string.IsNullOrEmpty(manufacturer)) confidence += 0.1m;
        if (!string.IsNullOrEmpty(imageUrl)) confidence += 0.1m;
        if (price.HasValue && price.Value > 0) confidence += 0.1m;
        return Math.Min(confidence, 1.0m);
    }

    /// <summary>
    /// Returns the share of the four optional fields that are present, as a percentage: 3 of 4
    /// gives 75. The result is always 0, 25, 50, 75 or 100.
    /// </summary>
    private decimal CalculateCompleteness(bool hasManufacturer, bool hasImage, bool hasPrice, bool hasRating)
    {
        var fields = new[] { hasManufacturer, hasImage, hasPrice, hasRating };
        return (decimal)fields.Count(f => f) / fields.Length * 100;
    }

    /// <summary>
    /// Joins title, manufacturer and asin with "|", lowercases the result, and Base64-encodes its
    /// UTF-8 bytes. This is a reversible encoding rather than a hash, so its length grows with the
    /// title. A null manufacturer leaves an empty segment, as in "x||b1".
    /// </summary>
    private string GenerateFingerprint(string title, string? manufacturer, string asin)
    {
        var input = $"{title}|{manufacturer}|{asin}".ToLowerInvariant();
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(input));
    }

    public async Task<IngestionHealthStatus> CheckHealthAsync(
        CancellationToken cancellationToken = default)
    {
        // Timing starts before the client is created, so ResponseTimeMs includes client setup as
        // well as the request.
        var startTime = DateTime.UtcNow;
        try
        {
            _logger.LogInformation("Checking Rainforest API health...");

            // Use 'test' as search term for health check
            var healthUrl = $"{_settings.Rainforest.BaseUrl}/request?type=search&amazon_domain=amazon.com&search_term=test";

            var httpClient = _httpClientFactory.CreateClient();
            // A fixed 10-second timeout, independent of the configured Rainforest timeout that
            // FetchDataAsync uses.
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var request = new HttpRequestMessage(HttpMethod.Get, healthUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.Rainforest.Host);

            // Unlike FetchDataAsync, a non-success status does not throw here; it is checked below
            // and reported.
            var response = await httpClient.SendAsync(request, cancellationToken);
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Rainforest API health check passed ({ResponseTime}ms)", responseTime);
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
                // The response body is copied into ErrorMessage so the API's own error text
                // reaches the health report.
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Rainforest API health check failed: {StatusCode} - {Error}", 
                    response.StatusCode, error);
                return new IngestionHealthStatus
                {
                    IsHealthy = false,
                    SourceName = SourceName,
                    ErrorMessage = $"HTTP {response.StatusCode}: {error}",
                    ResponseTimeMs = (long)responseTime,
                    CheckedAt = DateTime.UtcNow
                };
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or cancellation, becomes an unhealthy status; the
            // method never rethrows.
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogError(ex, "Rainforest API health check failed with exception");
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
