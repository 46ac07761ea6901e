/*
 * Runs SerpAPI's google_shopping engine and turns its shopping_results array into
 * ProductDataRecords. FetchDataAsync builds a GET URL from the query, API key and page size, and
 * returns the raw JSON with a product count; on a non-success status or any exception it returns
 * an empty batch instead of throwing. NormalizeAsync parses that JSON again and maps each element
 * through ParseProduct, which uses the price, manufacturer and scoring helpers. CheckHealthAsync
 * reuses FetchDataAsync with a one-item search.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingestor for SerpAPI Google Shopping search engine.
/// Searches Google Shopping results for product listings, pricing, and merchant information.
/// </summary>
public class SerpApiShoppingIngestor : IProductDataIngestor
{
    public string SourceName => "SerpAPI-GoogleShopping";
    public DataSourceType SourceType => DataSourceType.SearchEngine;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly SerpApiSettings _settings;
    private readonly ILogger<SerpApiShoppingIngestor> _logger;

    /// <summary>
    /// Dependencies are stored as given with no null checks, so a null one only fails when first
    /// used.
    /// </summary>
    public SerpApiShoppingIngestor(
        IHttpClientFactory httpClientFactory,
        SerpApiSettings settings,
        ILogger<SerpApiShoppingIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
        _logger = logger;
    }

    public async Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient("SerpAPI");
            // A null query becomes an empty q parameter.
            var query = Uri.EscapeDataString(context.Query ?? "");
            // Example: Query "ho boxcar", PageSize 20 gives
            // {BaseUrl}/search?engine=google_shopping&q=ho%20boxcar&api_key={ApiKey}&num=20; the
            // key travels in the query string.
            var url = $"{_settings.BaseUrl}/search?engine=google_shopping&q={query}&api_key={_settings.ApiKey}&num={context.PageSize}";

            _logger.LogInformation("Fetching product data from SerpAPI Google Shopping: {Query}", context.Query);
            var response = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, url), cancellationToken);

            // Failure returns a batch with RecordCount 0 and no Json, which NormalizeAsync turns
            // into an empty result.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("SerpAPI returned {StatusCode}", response.StatusCode);
                return new RawDataBatch { SourceName = SourceName, RecordCount = 0 };
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // The count is the raw array length, so it can exceed the number of records
            // ParseProduct later keeps.
            var productCount = CountProducts(json);

            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = json,
                RecordCount = productCount,
                FetchedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // This catch also swallows cancellation, so a cancelled fetch looks the same as an
            // empty one.
            _logger.LogError(ex, "Error fetching from SerpAPI Google Shopping");
            return new RawDataBatch { SourceName = SourceName, RecordCount = 0 };
        }
    }

    /// <summary>
    /// Contains no awaits and runs synchronously; the batch must come from FetchDataAsync, whose
    /// RecordCount gates the work.
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default)
    {
        // A RecordCount of 0 skips parsing even when Json is present.
        if (string.IsNullOrEmpty(rawData.Json) || rawData.RecordCount == 0)
            return Enumerable.Empty<ProductDataRecord>();

        var records = new List<ProductDataRecord>();

        try
        {
            using var doc = JsonDocument.Parse(rawData.Json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("shopping_results", out var productsElement))
                return records;

            // A non-array shopping_results or malformed JSON throws into the catch below, which
            // logs it and returns whatever was collected, here an empty list.
            foreach (var product in productsElement.EnumerateArray())
            {
                var record = ParseProduct(product);
                if (record != null)
                    records.Add(record);
            }

            _logger.LogInformation("Normalized {Count} products from SerpAPI", records.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing SerpAPI data");
        }

        return records;
    }

    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var context = new IngestionContext { Query = "test product", PageSize = 1 };
            var data = await FetchDataAsync(context, cancellationToken);
            // FetchDataAsync catches its own errors and leaves Json unset on failure, so the
            // check relies on Json rather than on RecordCount.
            return new IngestionHealthStatus
            {
                IsHealthy = !string.IsNullOrEmpty(data.Json),
                SourceName = SourceName,
                ErrorMessage = !string.IsNullOrEmpty(data.Json) ? null : "No data returned",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = 0
            };
        }
        catch (Exception ex)
        {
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
    /// Returns 0 when the JSON is invalid, lacks shopping_results, or that property is not an array
    /// (GetArrayLength throws and the empty catch absorbs it).
    /// </summary>
    private int CountProducts(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("shopping_results", out var results))
                return results.GetArrayLength();
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// A missing title, a non-string field, or a rating or reviews value that is not a JSON number
    /// throws, and the whole product is dropped as null.
    /// </summary>
    private ProductDataRecord? ParseProduct(JsonElement product)
    {
        try
        {
            var title = product.GetProperty("title").GetString() ?? "Unknown";
            var priceStr = product.TryGetProperty("price", out var priceEl) ? priceEl.GetString() : null;
            var price = ParsePrice(priceStr);
            var source = product.TryGetProperty("source", out var sourceEl) ? sourceEl.GetString() : null;
            var link = product.TryGetProperty("link", out var linkEl) ? linkEl.GetString() : null;
            var image = product.TryGetProperty("thumbnail", out var imageEl) ? imageEl.GetString() : null;
            var rating = product.TryGetProperty("rating", out var ratingEl) ? ratingEl.GetDecimal() : (decimal?)null;
            var reviews = product.TryGetProperty("reviews", out var reviewsEl) ? reviewsEl.GetInt32() : (int?)null;

            var manufacturerName = ExtractManufacturerFromTitle(title);

            // Without a link, ExternalId is a fresh GUID, so the same product gets a different id
            // on each run. Currency is always USD, whatever the price string showed.
            return new ProductDataRecord
            {
                ExternalId = link ?? Guid.NewGuid().ToString(),
                SourceSystem = SourceName,
                SourceUrl = link,
                SourceType = SourceType,
                ProductName = title,
                ManufacturerName = manufacturerName,
                CurrentPrice = price,
                Currency = "USD",
                PriceAsOf = DateTime.UtcNow,
                ImageUrl = image,
                ConfidenceScore = CalculateConfidence(rating, reviews),
                CompletenessScore = CalculateCompleteness(title, price, link, image),
                FetchedAt = DateTime.UtcNow,
                ExtendedAttributes = new Dictionary<string, object>
                {
                    { "data_source", "SerpAPI-GoogleShopping" },
                    { "seller", source ?? "Unknown" },
                    { "rating", rating ?? 0m },
                    { "reviews_count", reviews ?? 0 },
                    { "search_engine", "google_shopping" }
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse product");
            return null;
        }
    }

    /// <summary>
    /// Keeps only digits and dots before parsing: "$1,299.99" becomes 1299.99, "12,50" becomes
    /// 1250, and a range "$10.00 - $20.00" becomes "10.0020.00", which fails and gives null.
    /// </summary>
    private decimal? ParsePrice(string? priceStr)
    {
        if (string.IsNullOrEmpty(priceStr))
            return null;

        if (!decimal.TryParse(new string(priceStr.Where(c => char.IsDigit(c) || c == '.').ToArray()), NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
            return null;

        return price;
    }

    /// <summary>
    /// Takes the first space-separated word of the title, so "Deluxe 40ft Boxcar" yields "Deluxe";
    /// a title of only spaces yields null.
    /// </summary>
    private string? ExtractManufacturerFromTitle(string title)
    {
        var parts = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[0] : null;
    }

    /// <summary>
    /// Starts at 70 and adds 15 for a rating of at least 4.0 and 15 for at least 10 reviews.
    /// Example: rating 4.5 with 3 reviews gives 85; the most it can reach is 100, so Math.Min never
    /// lowers it.
    /// </summary>
    private int CalculateConfidence(decimal? rating, int? reviews)
    {
        int score = 70;
        if (rating.HasValue && rating >= 4.0m) score += 15;
        if (reviews.HasValue && reviews >= 10) score += 15;
        return Math.Min(score, 100);
    }

    /// <summary>
    /// Weights are title 40, price 30, link 20, image 10. Example: title and price with no link or
    /// image gives 70. An empty JSON title string scores 0 for title, because only a null title
    /// falls back to "Unknown".
    /// </summary>
    private int CalculateCompleteness(string title, decimal? price, string? link, string? image)
    {
        int score = 0;
        if (!string.IsNullOrEmpty(title)) score += 40;
        if (price.HasValue) score += 30;
        if (!string.IsNullOrEmpty(link)) score += 20;
        if (!string.IsNullOrEmpty(image)) score += 10;
        return score;
    }
}
