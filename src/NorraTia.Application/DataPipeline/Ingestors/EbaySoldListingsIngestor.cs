/*
 * Runs a keyword search against a RapidAPI sold-listings endpoint and turns the JSON reply into
 * product records. FetchDataAsync builds the search URL, sends a GET with the key and host
 * headers, and wraps the raw body with a count of its "products" entries. NormalizeAsync then
 * parses that body again, reads the top-level average, minimum, maximum and total figures, and
 * copies them into the record built from each product element. CheckHealthAsync runs a fixed fetch
 * and reports healthy only when products come back. Host, base URL and timeout fall back to
 * built-in values when the nested settings section or its values are absent.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;
using System.Text.Json;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingestor for eBay Sold Listings via RapidAPI (Average Selling Price)
/// Provides actual sold item prices for accurate model train valuations
/// </summary>
public class EbaySoldListingsIngestor : IProductDataIngestor
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read once from options in the constructor. ApiKey is used unguarded, but every use of the
    /// nested EbaySoldListings section goes through ?. with a fallback.
    /// </summary>
    private readonly RapidApiSettings _settings;
    private readonly ILogger<EbaySoldListingsIngestor> _logger;

    /// <summary>
    /// Stamped on the batch and on each record's SourceSystem. The valuation_source attribute
    /// repeats this text as a separate literal rather than reading this property.
    /// </summary>
    public string SourceName => "eBay-SoldListings";

    public DataSourceType SourceType => DataSourceType.MarketplaceListings;

    public EbaySoldListingsIngestor(
        IHttpClientFactory httpClientFactory,
        IOptions<RapidApiSettings> settings,
        ILogger<EbaySoldListingsIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Only context.Query reaches the request, so PageNumber and PageSize do not change the URL.
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching sold listings from eBay Average Selling Price API for query: {Query}", context.Query);

            // Build the API URL
            var url = BuildRequestUrl(context);

            // Create HTTP client
            var client = _httpClientFactory.CreateClient();
            // Falls back to 30 seconds when the section or its TimeoutSeconds is missing. A
            // timeout surfaces as a TaskCanceledException, which reaches the general catch below
            // and is rethrown unchanged.
            client.Timeout = TimeSpan.FromSeconds(_settings.EbaySoldListings?.TimeoutSeconds ?? 30);

            // Add RapidAPI headers
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.EbaySoldListings?.Host ?? "ebay-average-selling-price.p.rapidapi.com");

            // Make the request
            var response = await client.SendAsync(request, cancellationToken);
            // A non-success status throws HttpRequestException. The first catch wraps it in
            // InvalidOperationException with the original as the inner exception.
            response.EnsureSuccessStatusCode();

            // Read response
            var json = await response.Content.ReadAsStringAsync(cancellationToken);

            // Count records
            var recordCount = CountRecordsInJson(json);

            _logger.LogInformation("Fetched {Count} sold listings from eBay", recordCount);

            // When Query is null, the URL searched "model train" but the Query metadata records an
            // empty string.
            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = json,
                RecordCount = recordCount,
                FetchedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, string>
                {
                    ["ApiUrl"] = url,
                    ["Query"] = context.Query ?? "",
                    ["RapidApiHost"] = _settings.EbaySoldListings?.Host ?? "ebay-average-selling-price.p.rapidapi.com"
                }
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching from eBay Sold Listings API");
            throw new InvalidOperationException("Failed to fetch from eBay Sold Listings API: " + ex.Message, ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from eBay Sold Listings API");
            throw;
        }
    }

    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Normalizing {Count} records from eBay Sold Listings", rawData.RecordCount);

            var records = new List<ProductDataRecord>();

            // A null Json parses as "{}". The required summary lookups below then throw, so a null
            // body fails the batch instead of yielding an empty list.
            using var jsonDoc = JsonDocument.Parse(rawData.Json ?? "{}");
            var root = jsonDoc.RootElement;

            // eBay Sold Listings API returns:
            // {
            //   "average_price": ...,
            //   "min_price": ...,
            //   "max_price": ...,
            //   "total_results": ...,
            //   "products": [...]
            // }

            var avgPrice = root.GetProperty("average_price").GetDecimal();
            // All four summary fields are required. A missing one throws KeyNotFoundException and
            // a non-numeric one throws too, failing the whole batch rather than skipping it.
            var minPrice = root.GetProperty("min_price").GetDecimal();
            var maxPrice = root.GetProperty("max_price").GetDecimal();
            var totalResults = root.GetProperty("total_results").GetInt32();

            // A missing products array yields an empty list. A products value that is not an array
            // makes EnumerateArray throw.
            if (root.TryGetProperty("products", out var productsElement))
            {
                foreach (var product in productsElement.EnumerateArray())
                {
                    // Every record receives the same aggregate figures. A listing that fails to
                    // parse comes back null and is dropped, so the result can be shorter than
                    // rawData.RecordCount.
                    var record = ParseSoldListing(product, avgPrice, minPrice, maxPrice, totalResults);
                    if (record != null)
                        records.Add(record);
                }
            }

            _logger.LogInformation("Normalized {Count} product records from eBay Sold Listings", records.Count);

            return records;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing eBay Sold Listings data");
            throw;
        }
    }

    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // Taken before the try so that both the success path and the failure path can report
        // elapsed time.
        var startTime = DateTime.UtcNow;
        try
        {
            _logger.LogInformation("Checking health of eBay Sold Listings API");

            var testContext = new IngestionContext
            {
                Query = "model train",
                PageNumber = 1,
                PageSize = 5
            };

            // Any failure here, including the wrapped HTTP error or a cancellation, is caught
            // below and turned into an unhealthy status instead of propagating.
            var result = await FetchDataAsync(testContext, cancellationToken);
            var responseTime = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
            // A 2xx reply with an empty products array counts as unhealthy and carries no
            // ErrorMessage.
            var isHealthy = result.RecordCount > 0;

            _logger.LogInformation("eBay Sold Listings API health check: {Status}", isHealthy ? "HEALTHY" : "UNHEALTHY");

            return new IngestionHealthStatus
            {
                IsHealthy = isHealthy,
                SourceName = SourceName,
                LastSuccessfulFetch = isHealthy ? DateTime.UtcNow : null,
                ResponseTimeMs = responseTime,
                CheckedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "eBay Sold Listings API health check failed");
            return new IngestionHealthStatus
            {
                IsHealthy = false,
                SourceName = SourceName,
                ErrorMessage = ex.Message,
                ResponseTimeMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds,
                CheckedAt = DateTime.UtcNow
            };
        }
    }

    private string BuildRequestUrl(IngestionContext context)
    {
        var baseUrl = _settings.EbaySoldListings?.BaseUrl ?? "https://ebay-average-selling-price.p.rapidapi.com";
        // A null query falls back to "model train", while an empty string stays empty. For
        // example, "HO scale & track" becomes "HO%20scale%20%26%20track", so the ampersand cannot
        // split the query string.
        var query = Uri.EscapeDataString(context.Query ?? "model train");

        return $"{baseUrl}/search?keywords={query}";
    }

    private int CountRecordsInJson(string json)
    {
        try
        {
            using var jsonDoc = JsonDocument.Parse(json);
            var root = jsonDoc.RootElement;

            if (root.TryGetProperty("products", out var productsElement) &&
                productsElement.ValueKind == JsonValueKind.Array)
            {
                // This counts every element, including ones that ParseSoldListing later rejects.
                return productsElement.GetArrayLength();
            }

            return 0;
        }
        catch
        {
            return 0;
        }
    }

    private ProductDataRecord? ParseSoldListing(JsonElement listing, decimal avgPrice, decimal minPrice, decimal maxPrice, int totalResults)
    {
        try
        {
            // title and price are required. If either is missing, GetProperty throws
            // KeyNotFoundException, and a non-number price such as the string "12.99" also throws.
            // In both cases the catch below logs a warning and skips the listing.
            var title = listing.GetProperty("title").GetString() ?? "";
            var soldPrice = listing.GetProperty("price").GetDecimal();
            // GetString throws on a present value that is neither a string nor null, which also
            // skips the listing.
            var soldDateStr = listing.TryGetProperty("sold_date", out var soldDateEl) ? soldDateEl.GetString() : null;
            var condition = listing.TryGetProperty("condition", out var conditionEl) ? conditionEl.GetString() ?? "Unknown" : "Unknown";
            var url = listing.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
            var imageUrl = listing.TryGetProperty("image_url", out var imageEl) ? imageEl.GetString() : null;

            // Extract brand from title (common model train brands)
            var brand = ExtractBrandFromTitle(title);

            return new ProductDataRecord
            {
                ExternalId = url ?? Guid.NewGuid().ToString(),
                SourceSystem = SourceName,
                SourceUrl = url,
                SourceType = SourceType,
                ProductName = title,
                ManufacturerName = brand,
                CurrentPrice = soldPrice,
                Currency = "USD",
                PriceAsOf = DateTime.UtcNow,
                ExtendedAttributes = new Dictionary<string, object>
                {
                    ["valuation_source"] = "eBay-SoldListings",
                    ["sold_price"] = soldPrice,
                    ["average_selling_price"] = avgPrice,
                    ["min_selling_price"] = minPrice,
                    ["max_selling_price"] = maxPrice,
                    ["sold_listings_count"] = totalResults,
                    ["sold_date"] = soldDateStr ?? "",
                    ["condition"] = condition,
                    ["description"] = $"eBay Sold Listing - {condition}"
                },
                ImageUrl = imageUrl,
                ConfidenceScore = CalculateConfidence(listing, totalResults),
                CompletenessScore = CalculateCompleteness(listing),
                FetchedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse sold listing");
            return null;
        }
    }

    /// <summary>
    /// The brands are checked in array order, and the first case-insensitive substring match wins.
    /// For example, "Atlas track with Kato loco" returns "Atlas". A brand name inside a longer word
    /// also matches, and "Unknown" is returned when nothing matches.
    /// </summary>
    private string ExtractBrandFromTitle(string title)
    {
        // Common model train brands to look for in titles
        var brands = new[] { "Athearn", "Bachmann", "Atlas", "Kato", "Walthers", "Lionel",
                             "MTH", "Broadway Limited", "Rapido", "ScaleTrains", "Intermountain",
                             "Märklin", "Fleischmann", "Roco", "Hornby", "Lima" };

        foreach (var brand in brands)
        {
            if (title.Contains(brand, StringComparison.OrdinalIgnoreCase))
            {
                return brand;
            }
        }

        return "Unknown";
    }

    /// <summary>
    /// The score starts at 50, adds 5 to 20 by strict tiers on totalResults, and adds 10 each for a
    /// non-empty image, condition and sold date. For example, 60 results with an image and
    /// condition but no date gives 50+15+10+10=85. Exactly 100 results gets +15, and 10 or fewer
    /// gets nothing. The highest reachable sum is 100, so the cap never lowers it.
    /// </summary>
    private int CalculateConfidence(JsonElement listing, int totalResults)
    {
        int confidence = 50; // Base confidence for sold listings

        // More sold listings = higher confidence
        if (totalResults > 100) confidence += 20;
        else if (totalResults > 50) confidence += 15;
        else if (totalResults > 20) confidence += 10;
        else if (totalResults > 10) confidence += 5;

        // Has image
        if (listing.TryGetProperty("image_url", out var imgEl) && !string.IsNullOrEmpty(imgEl.GetString()))
            confidence += 10;

        // Has condition
        if (listing.TryGetProperty("condition", out var condEl) && !string.IsNullOrEmpty(condEl.GetString()))
            confidence += 10;

        // Has sold date
        if (listing.TryGetProperty("sold_date", out var dateEl) && !string.IsNullOrEmpty(dateEl.GetString()))
            confidence += 10;

        return Math.Min(confidence, 100);
    }

    /// <summary>
    /// Each of six fields adds one point, with price counted on presence alone. The division
    /// truncates: 5 of 6 gives 83 and 4 of 6 gives 66. Records only reach here after price has
    /// parsed, so the price point is always counted.
    /// </summary>
    private int CalculateCompleteness(JsonElement listing)
    {
        int score = 0;
        int maxScore = 6;

        if (listing.TryGetProperty("title", out var t) && !string.IsNullOrEmpty(t.GetString())) score++;
        if (listing.TryGetProperty("price", out var p)) score++;
        if (listing.TryGetProperty("condition", out var c) && !string.IsNullOrEmpty(c.GetString())) score++;
        if (listing.TryGetProperty("sold_date", out var d) && !string.IsNullOrEmpty(d.GetString())) score++;
        if (listing.TryGetProperty("url", out var u) && !string.IsNullOrEmpty(u.GetString())) score++;
        if (listing.TryGetProperty("image_url", out var i) && !string.IsNullOrEmpty(i.GetString())) score++;

        return (int)((double)score / maxScore * 100);
    }
}
