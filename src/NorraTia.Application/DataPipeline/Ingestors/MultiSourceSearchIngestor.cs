/*
 * Fetches product search results from a RapidAPI shopping search endpoint and turns them into
 * ProductDataRecord objects for a data pipeline. FetchDataAsync builds a URL from the ingestion
 * context, sends a GET with key and host headers, and wraps the raw JSON in a RawDataBatch with an
 * item count and request metadata. NormalizeAsync later parses that JSON, accepting either
 * data.products or a bare data array, and passes each item to ParseProduct. ParseProduct tries
 * alternative field names for each value, drops items without an id or title, and scores each
 * record for confidence and completeness. CheckHealthAsync sends a one-item test query and reports
 * the outcome without throwing.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingestor for Real-Time Product Search API via RapidAPI
/// Provides real-time product information from multiple sources
/// </summary>
public class MultiSourceSearchIngestor : IProductDataIngestor
{
    /// <summary>
    /// A new client is created on each call, and FetchDataAsync and CheckHealthAsync each set their
    /// own timeout on it.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Options are read once in the constructor; the API key and the MultiSourceSearch host, base
    /// URL and timeout all come from this snapshot.
    /// </summary>
    private readonly RapidApiSettings _settings;
    private readonly ILogger<MultiSourceSearchIngestor> _logger;

    /// <summary>
    /// Written into every batch, every record's SourceSystem and every health status, so records
    /// from this ingestor can be told apart by it.
    /// </summary>
    public string SourceName => "GoogleShopping-MultiSource";
    public DataSourceType SourceType => DataSourceType.RapidApi;

    public MultiSourceSearchIngestor(
        IHttpClientFactory httpClientFactory,
        IOptions<RapidApiSettings> settings,
        ILogger<MultiSourceSearchIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// HttpRequestException, including the one raised for a non-success status, is wrapped in
    /// InvalidOperationException with the original as inner exception; any other exception, such as
    /// a timeout or cancellation, is logged and rethrown unchanged.
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(
        IngestionContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching data from Real-Time Product Search for query: {Query}", context.Query);

            // Build request URL for google-shopping endpoint
            var requestUrl = BuildRequestUrl(context);

            var httpClient = _httpClientFactory.CreateClient();
            // The timeout must be set before the first request goes out on this client, since
            // HttpClient rejects changes after that.
            httpClient.Timeout = TimeSpan.FromSeconds(_settings.MultiSourceSearch.TimeoutSeconds);

            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            // CheckHealthAsync adds the same two headers separately, so a change to how requests
            // are authenticated has to be made in both places.
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.MultiSourceSearch.Host);

            var response = await httpClient.SendAsync(request, cancellationToken);
            // A non-2xx status throws here and is converted by the first catch block.
            response.EnsureSuccessStatusCode();

            // The body is kept as text; this method parses it only to count items, and
            // NormalizeAsync parses it again to build records.
            var json = await response.Content.ReadAsStringAsync(cancellationToken);

            // Count records in the response
            var recordCount = CountRecordsInJson(json);
            // The count is the raw array length, which can exceed what NormalizeAsync returns
            // because items without an id or title are dropped there.
            _logger.LogInformation("Fetched {Count} items from Real-Time Product Search", recordCount);

            // When the context query is null, Metadata records an empty Query even though the URL
            // searched for the default term set in BuildRequestUrl.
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
                    { "RapidApiHost", _settings.MultiSourceSearch.Host }
                }
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching from Real-Time Product Search");
            throw new InvalidOperationException($"Failed to fetch from Real-Time Product Search: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from Real-Time Product Search");
            throw;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. A bad item only makes ParseProduct return
    /// null and is skipped, but JSON that fails to parse as a whole throws from JsonDocument.Parse
    /// and is rethrown after logging.
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(
        RawDataBatch rawData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Normalizing {Count} items from Real-Time Product Search", rawData.RecordCount);

            // Null or empty Json gives an empty sequence instead of a parse exception.
            if (string.IsNullOrEmpty(rawData.Json))
            {
                _logger.LogWarning("No JSON data to normalize");
                return Enumerable.Empty<ProductDataRecord>();
            }

            var records = new List<ProductDataRecord>();
            using var document = JsonDocument.Parse(rawData.Json);
            var root = document.RootElement;

            // RapidAPI response format: {"data": {"products": [...]}}
            if (root.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("products", out var products))
            {
                // EnumerateArray throws if products is not an array, and that exception reaches
                // the catch below and is rethrown.
                foreach (var item in products.EnumerateArray())
                {
                    var record = ParseProduct(item);
                    if (record != null)
                        records.Add(record);
                }
            }
            else if (root.TryGetProperty("data", out var dataArray) && dataArray.ValueKind == JsonValueKind.Array)
            {
                // Alternative format: {"data": [...]}
                foreach (var item in dataArray.EnumerateArray())
                {
                    var record = ParseProduct(item);
                    if (record != null)
                        records.Add(record);
                }
            }

            // A root without data, or with data that is neither an object holding products nor an
            // array, reaches here with an empty list.
            _logger.LogInformation("Normalized {Count} products from Real-Time Product Search", records.Count);
            return await Task.FromResult(records);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing Real-Time Product Search data");
            throw;
        }
    }

    /// <summary>
    /// For each field the first property name is checked, then the alternative; a present first
    /// name wins even when its value is null, so "product_id": null leaves the id null without
    /// trying "id" and the item is dropped. GetString on a number or object throws, which the catch
    /// turns into a null result for that item only.
    /// </summary>
    private ProductDataRecord? ParseProduct(JsonElement item)
    {
        try
        {
            // Extract product_id
            string? productId = null;
            if (item.TryGetProperty("product_id", out var idElem))
                productId = idElem.GetString();
            else if (item.TryGetProperty("id", out var altIdElem))
                productId = altIdElem.GetString();

            // Extract title
            string? productName = null;
            if (item.TryGetProperty("title", out var titleElem))
                productName = titleElem.GetString();
            else if (item.TryGetProperty("product_title", out var altTitleElem))
                productName = altTitleElem.GetString();

            // Id and title are the only required values; both feed ExternalId, ProductName and the
            // fingerprint.
            if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(productName))
                return null;

            // Extract image URL
            string? imageUrl = null;
            // thumbnail is preferred; otherwise the first entry of a non-empty product_photos
            // array is used.
            if (item.TryGetProperty("thumbnail", out var imgElem))
                imageUrl = imgElem.GetString();
            else if (item.TryGetProperty("product_photos", out var photosElem) && 
                     photosElem.ValueKind == JsonValueKind.Array && photosElem.GetArrayLength() > 0)
                imageUrl = photosElem[0].GetString();

            // Extract source URL
            string? productPageUrl = null;
            if (item.TryGetProperty("link", out var urlElem))
                productPageUrl = urlElem.GetString();
            else if (item.TryGetProperty("product_page_url", out var altUrlElem))
                productPageUrl = altUrlElem.GetString();

            // Extract price
            decimal? currentPrice = null;
            
            // Try to get price from the price field (object with value or extracted_value)
            if (item.TryGetProperty("price", out var priceElem))
            {
                // Precedence is extracted_value, then value, then a bare number, then a string. An
                // object whose value is a string, such as {"value":"$5"}, matches none of these
                // and leaves the price null for the range fallback.
                if (priceElem.ValueKind == JsonValueKind.Object && priceElem.TryGetProperty("extracted_value", out var altValueElem) && altValueElem.ValueKind == JsonValueKind.Number)
                {
                    currentPrice = altValueElem.GetDecimal();
                }
                else if (priceElem.ValueKind == JsonValueKind.Object && priceElem.TryGetProperty("value", out var valueElem) && valueElem.ValueKind == JsonValueKind.Number)
                {
                    currentPrice = valueElem.GetDecimal();
                }
                else if (priceElem.ValueKind == JsonValueKind.Number)
                {
                    currentPrice = priceElem.GetDecimal();
                }
                else if (priceElem.ValueKind == JsonValueKind.String)
                {
                    // Only "$" and "," are stripped, so other currency symbols or text make
                    // TryParse fail and leave the price null. TryParse uses the invariant culture,
                    // so "." is always the decimal separator whatever the host locale.
                    var priceStr = priceElem.GetString()?.Replace("$", "").Replace(",", "");
                    // For example "$1,299.99" becomes "1299.99" and parses to 1299.99.
                    if (decimal.TryParse(priceStr, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedPrice))
                        currentPrice = parsedPrice;
                }
            }
            
            // Fallback to typical_price_range if price not found
            if (currentPrice == null && item.TryGetProperty("typical_price_range", out var typicalPriceElem))
            {
                // GetString throws if typical_price_range is not a string or null, and the catch
                // then drops the whole product.
                var priceRangeStr = typicalPriceElem.GetString();
                if (!string.IsNullOrEmpty(priceRangeStr))
                {
                    // Price range format: "$14.68-$34.95" - take the lower price
                    var priceParts = priceRangeStr.Split('-');
                    if (priceParts.Length > 0)
                    {
                        // For "$14.68-$34.95" the split gives "$14.68" and "$34.95", and the first
                        // becomes 14.68; a value without a dash is parsed whole.
                        var priceStr = priceParts[0].Trim().Replace("$", "").Replace(",", "");
                        if (decimal.TryParse(priceStr, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedPrice))
                            currentPrice = parsedPrice;
                    }
                }
            }

            // Extract store/seller information
            string? storeName = null;
            // The store or source name is what ends up in ManufacturerName.
            if (item.TryGetProperty("store_name", out var storeElem))
                storeName = storeElem.GetString();
            else if (item.TryGetProperty("source", out var sourceElem))
                storeName = sourceElem.GetString();

            // Extract quality indicators
            decimal? productRating = null;
            // A rating that is not a JSON number is ignored rather than failing the item.
            if (item.TryGetProperty("rating", out var ratingElem) && ratingElem.ValueKind == JsonValueKind.Number)
                productRating = ratingElem.GetDecimal();
            else if (item.TryGetProperty("product_rating", out var altRatingElem) && altRatingElem.ValueKind == JsonValueKind.Number)
                productRating = altRatingElem.GetDecimal();

            int? reviewsCount = null;
            // GetInt32 throws for a fractional or out-of-range number, which drops the whole item
            // through the catch.
            if (item.TryGetProperty("reviews", out var reviewsElem) && reviewsElem.ValueKind == JsonValueKind.Number)
                reviewsCount = reviewsElem.GetInt32();
            else if (item.TryGetProperty("product_num_reviews", out var altReviewsElem) && altReviewsElem.ValueKind == JsonValueKind.Number)
                reviewsCount = altReviewsElem.GetInt32();

            // Calculate quality scores
            var confidenceScore = CalculateConfidence(productRating, reviewsCount, imageUrl, currentPrice);
            // Only presence is checked here, so a price of zero still counts as filled, while
            // CalculateConfidence requires a positive price.
            var completenessScore = CalculateCompleteness(!string.IsNullOrEmpty(storeName), !string.IsNullOrEmpty(imageUrl), currentPrice != null, productRating != null);

            // ConfidenceScore is truncated to a whole percentage, for example 0.85 becomes 85;
            // CompletenessScore is already a multiple of 25.
            return new ProductDataRecord
            {
                ExternalId = productId,
                SourceSystem = SourceName,
                ProductName = productName,
                ManufacturerName = storeName,
                CurrentPrice = currentPrice,
                ImageUrl = imageUrl,
                SourceUrl = productPageUrl,
                FetchedAt = DateTime.UtcNow,
                ConfidenceScore = (int)(confidenceScore * 100),
                CompletenessScore = (int)completenessScore,
                Fingerprint = GenerateFingerprint(productName, storeName, productId)
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse product from Real-Time Product Search");
            return null;
        }
    }

    /// <summary>
    /// A null query falls back to "model train", and the term is escaped so a space becomes %20.
    /// For query "n scale" and page 2 the result is
    /// {BaseUrl}/search-v2?q=n%20scale&amp;page=2&amp;country=us&amp;language=en&amp;limit=30;
    /// country, language and the 30-item page size are fixed.
    /// </summary>
    private string BuildRequestUrl(IngestionContext context)
    {
        // Build URL for google-shopping search endpoint
        var searchTerm = Uri.EscapeDataString(context.Query ?? "model train");
        var page = context.PageNumber;
        
        return $"{_settings.MultiSourceSearch.BaseUrl}/search-v2?" +
                $"q={searchTerm}&page={page}&country=us&language=en&limit=30";
    }

    /// <summary>
    /// Checks the same two shapes as NormalizeAsync. Malformed JSON, or a products value that is
    /// not an array, makes parsing or GetArrayLength throw, and the catch returns 0 so
    /// FetchDataAsync still returns its batch.
    /// </summary>
    private int CountRecordsInJson(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Count products in data.products or data array
            if (root.TryGetProperty("data", out var data))
            {
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("products", out var products))
                {
                    return products.GetArrayLength();
                }
                else if (data.ValueKind == JsonValueKind.Array)
                {
                    return data.GetArrayLength();
                }
            }

            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Starts at 0.5 and adds 0.15 for a rating of at least 4, 0.1 for at least 10 reviews, 0.15
    /// for an image and 0.1 for a positive price, so all four reach exactly 1.0. Example: rating
    /// 4.5, 3 reviews, an image and price 20 give 0.5 + 0.15 + 0.15 + 0.1 = 0.9.
    /// </summary>
    private decimal CalculateConfidence(decimal? rating, int? reviewsCount, string? imageUrl, decimal? price)
    {
        var score = 0.5m; // Base score

        if (rating != null && rating >= 4.0m)
            score += 0.15m;

        if (reviewsCount != null && reviewsCount >= 10)
            score += 0.1m;

        if (!string.IsNullOrEmpty(imageUrl))
            score += 0.15m;

        if (price != null && price > 0)
            score += 0.1m;

        return Math.Min(score, 1.0m);
    }

    /// <summary>
    /// Returns the share of the four fields present as a percentage; store, image and price without
    /// rating give 3 / 4 * 100 = 75. The cast makes the division decimal, so 1 of 4 gives 25 rather
    /// than 0.
    /// </summary>
    private decimal CalculateCompleteness(bool hasStore, bool hasImage, bool hasPrice, bool hasRating)
    {
        var fields = new[] { hasStore, hasImage, hasPrice, hasRating };
        var filled = fields.Count(f => f);
        var total = fields.Length;

        return (decimal)filled / total * 100;
    }

    /// <summary>
    /// The key is lowercased title, store and id joined by "|", UTF-8 encoded and then Base64
    /// encoded, so it is reversible and grows with the input rather than being a fixed-length hash.
    /// Inputs that differ only in case give the same fingerprint, and a null store yields an empty
    /// segment, as in "title||id".
    /// </summary>
    private string GenerateFingerprint(string title, string? store, string productId)
    {
        var data = $"{title}|{store}|{productId}".ToLowerInvariant();
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// Never throws: a non-success status becomes IsHealthy false with the status code and response
    /// body, and any exception, including cancellation, is reported the same way with its message.
    /// The timeout is a fixed 10 seconds rather than the configured TimeoutSeconds.
    /// </summary>
    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // Taken before the try so the catch block can report elapsed time for failed checks too.
        var startTime = DateTime.UtcNow;
        try
        {
            _logger.LogInformation("Checking Real-Time Product Search health...");

            // Test with a simple query
            var testUrl = $"{_settings.MultiSourceSearch.BaseUrl}/search-v2?" +
                         $"q=test&page=1&country=us&language=en&limit=1";

            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var request = new HttpRequestMessage(HttpMethod.Get, testUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.MultiSourceSearch.Host);

            var response = await httpClient.SendAsync(request, cancellationToken);
            // Measured once SendAsync completes, before any error body is read, so reading the
            // body is not included.
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Real-Time Product Search health check passed ({ResponseTime}ms)", responseTime);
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
                var errorMessage = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Real-Time Product Search health check failed: {StatusCode}", response.StatusCode);
                return new IngestionHealthStatus
                {
                    IsHealthy = false,
                    SourceName = SourceName,
                    ErrorMessage = $"HTTP {response.StatusCode}: {errorMessage}",
                    ResponseTimeMs = (long)responseTime,
                    CheckedAt = DateTime.UtcNow
                };
            }
        }
        catch (Exception ex)
        {
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogError(ex, "Real-Time Product Search health check failed");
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
