/*
 * Fetches price offers for a search query from a RapidAPI price-analytics service and turns them
 * into ProductDataRecord items. FetchDataAsync posts a search job, polls the results endpoint
 * until the job reports completed, and wraps that final response JSON in a RawDataBatch.
 * NormalizeAsync later parses the batch JSON, reads the batch-wide min, max, average and count
 * summary, and maps each element of the offers array through ParsePriceOffer, which also scores
 * each offer. CheckHealthAsync creates a job without polling. Base URL, host and timeout fall back
 * to defaults when the PriceAnalytics settings section is null; the API key has no fallback.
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
/// Ingestor for Price Analytics API (RapidAPI).
/// Aggregates prices from multiple marketplaces.
/// </summary>
public class PriceAnalyticsIngestor : IProductDataIngestor
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Holds the options value read once at construction, so later option reloads are not seen by
    /// this instance.
    /// </summary>
    private readonly RapidApiSettings _settings;
    private readonly ILogger<PriceAnalyticsIngestor> _logger;

    /// <summary>
    /// Stamped on every batch, record and health status this class produces.
    /// </summary>
    public string SourceName => "PriceAnalytics-MultiMarket";
    public DataSourceType SourceType => DataSourceType.ApiAggregator;

    public PriceAnalyticsIngestor(
        IHttpClientFactory httpClientFactory,
        IOptions<RapidApiSettings> settings,
        ILogger<PriceAnalyticsIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Runs the two-step job flow and returns the raw completed JSON unchanged.
    /// HttpRequestException from either step is logged and wrapped in InvalidOperationException.
    /// Other exceptions are logged and rethrown as they are: a failed job, a poll timeout, a
    /// missing job_id or a cancellation.
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(
        IngestionContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Fetching multi-marketplace prices from Price Analytics API for query: {Query}",
                context.Query);

            // Step 1: Create search job
            var jobId = await CreateSearchJobAsync(context, cancellationToken);

            // Step 2: Poll for results
            var rawJson = await PollForResultsAsync(jobId, cancellationToken);

            // The length of the offers array, or 0 when it is absent, not an array or unparseable;
            // it feeds the log and RecordCount, not the normalization itself.
            var recordCount = CountRecordsInJson(rawJson);

            _logger.LogInformation(
                "Fetched {Count} price offers from Price Analytics API",
                recordCount);

            // The job id is kept in metadata so the batch can be traced back to its search job; a
            // null query is stored as an empty string.
            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = rawJson,
                RecordCount = recordCount,
                FetchedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, string>
                {
                    ["JobId"] = jobId,
                    ["Query"] = context.Query ?? "",
                    ["RapidApiHost"] = _settings.PriceAnalytics?.Host ?? "price-analytics.p.rapidapi.com"
                }
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching from Price Analytics API");
            throw new InvalidOperationException($"Failed to fetch from Price Analytics API: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from Price Analytics API");
            throw;
        }
    }

    /// <summary>
    /// Contains no awaits, so it runs synchronously. A null Json parses as an empty object and
    /// yields an empty list. A summary field that is present but not a number makes GetDecimal or
    /// GetInt32 throw, which fails the whole batch instead of one offer.
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(
        RawDataBatch rawData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Normalizing {Count} records from Price Analytics",
                rawData.RecordCount);

            var records = new List<ProductDataRecord>();

            using var doc = JsonDocument.Parse(rawData.Json ?? "{}");
            var root = doc.RootElement;

            var priceMin = root.TryGetProperty("price_min", out var min) ? min.GetDecimal() : 0;
            var priceMax = root.TryGetProperty("price_max", out var max) ? max.GetDecimal() : 0;
            var priceAvg = root.TryGetProperty("price_avg", out var avg) ? avg.GetDecimal() : 0;
            var offersCount = root.TryGetProperty("offers_count", out var count) ? count.GetInt32() : 0;

            // If offers is present but not an array, EnumerateArray throws and the error is
            // rethrown. Offers that fail to parse come back null and are dropped, so the result
            // can be shorter than RecordCount.
            if (root.TryGetProperty("offers", out var offersArray))
            {
                foreach (var offer in offersArray.EnumerateArray())
                {
                    var record = ParsePriceOffer(offer, priceMin, priceMax, priceAvg, offersCount);
                    if (record != null)
                        records.Add(record);
                }
            }

            _logger.LogInformation(
                "Normalized {Count} product records from Price Analytics",
                records.Count);

            return records;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing Price Analytics data");
            throw;
        }
    }

    /// <summary>
    /// Creates a real search job with a fixed query. The page fields are set but
    /// CreateSearchJobAsync reads only Query. This method does not throw: any exception,
    /// cancellation included, becomes an unhealthy status carrying the message.
    /// </summary>
    public async Task<IngestionHealthStatus> CheckHealthAsync(
        CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Checking health of Price Analytics API");

            // Try to create a simple search job
            var testContext = new IngestionContext
            {
                Query = "model train",
                PageNumber = 1,
                PageSize = 5
            };

            var jobId = await CreateSearchJobAsync(testContext, cancellationToken);

            // Measures only the job-creation request, not any polling.
            var responseTime = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;

            // CreateSearchJobAsync throws rather than return null, so this is false only when
            // job_id comes back as an empty string.
            var isHealthy = !string.IsNullOrEmpty(jobId);

            _logger.LogInformation(
                "Price Analytics API health check: {Status}",
                isHealthy ? "HEALTHY" : "UNHEALTHY");

            return new IngestionHealthStatus
            {
                IsHealthy = isHealthy,
                SourceName = SourceName,
                ResponseTimeMs = responseTime,
                LastSuccessfulFetch = isHealthy ? DateTime.UtcNow : null,
                CheckedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Price Analytics API health check failed");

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

    /// <summary>
    /// Posts the search with the query URL-escaped and the country fixed to US; a null query
    /// becomes "model train". A non-success status throws HttpRequestException.
    /// </summary>
    private async Task<string> CreateSearchJobAsync(
        IngestionContext context,
        CancellationToken cancellationToken)
    {
        var baseUrl = _settings.PriceAnalytics?.BaseUrl ?? "https://price-analytics.p.rapidapi.com";
        var query = Uri.EscapeDataString(context.Query ?? "model train");

        var requestUrl = $"{baseUrl}/search/create?query={query}&country=US";

        var client = _httpClientFactory.CreateClient();
        // The timeout applies only to this client instance; the polling client keeps the default
        // timeout.
        client.Timeout = TimeSpan.FromSeconds(_settings.PriceAnalytics?.TimeoutSeconds ?? 30);

        var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
        request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
        request.Headers.Add("X-RapidAPI-Host", _settings.PriceAnalytics?.Host ?? "price-analytics.p.rapidapi.com");

        var response = await client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        using var doc = JsonDocument.Parse(responseContent);
        // GetProperty throws KeyNotFoundException when job_id is absent; a JSON null value gives
        // null and reaches the exception below.
        var jobId = doc.RootElement.GetProperty("job_id").GetString();

        _logger.LogInformation("Created Price Analytics search job: {JobId}", jobId);

        return jobId ?? throw new InvalidOperationException("Failed to get job ID from Price Analytics API");
    }

    /// <summary>
    /// Makes up to 10 GET requests. After each one that is neither completed nor failed it waits 3
    /// seconds, including after the tenth. So a job that stays pending costs 10 requests plus 30
    /// seconds of delay before TimeoutException.
    /// </summary>
    private async Task<string> PollForResultsAsync(string jobId, CancellationToken cancellationToken)
    {
        var baseUrl = _settings.PriceAnalytics?.BaseUrl ?? "https://price-analytics.p.rapidapi.com";
        // The job id is inserted as returned, without escaping.
        var requestUrl = $"{baseUrl}/search/results?job_id={jobId}";

        var client = _httpClientFactory.CreateClient();

        var maxAttempts = 10;
        var delaySeconds = 3;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            _logger.LogInformation(
                "Polling for Price Analytics results (attempt {Attempt}/{Max})...",
                attempt,
                maxAttempts);

            // A fresh request message is built on every attempt because HttpClient refuses to send
            // the same message twice.
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.PriceAnalytics?.Host ?? "price-analytics.p.rapidapi.com");

            var response = await client.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            using var doc = JsonDocument.Parse(responseContent);
            // GetProperty throws if status is missing. Any value other than completed or failed,
            // such as a pending state, leads to the delay and another attempt.
            var status = doc.RootElement.GetProperty("status").GetString();

            if (status == "completed")
            {
                _logger.LogInformation("Price Analytics job completed successfully");
                // The whole response body is returned; NormalizeAsync later reads its summary
                // fields and offers array.
                return responseContent;
            }

            if (status == "failed")
            {
                throw new InvalidOperationException("Price Analytics job failed");
            }

            // Wait before polling again
            await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
        }

        throw new TimeoutException("Price Analytics job did not complete within timeout period");
    }

    /// <summary>
    /// Swallows every parse error and returns 0, so a malformed body never fails the fetch at this
    /// point.
    /// </summary>
    private int CountRecordsInJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("offers", out var offers) && offers.ValueKind == JsonValueKind.Array)
            {
                return offers.GetArrayLength();
            }
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// shop_name and price are required: a missing one, or a price that is not a number, throws and
    /// the offer is logged and skipped with null. The other fields fall back to defaults.
    /// </summary>
    private ProductDataRecord? ParsePriceOffer(
        JsonElement offer,
        decimal priceMin,
        decimal priceMax,
        decimal priceAvg,
        int offersCount)
    {
        try
        {
            var shopName = offer.GetProperty("shop_name").GetString() ?? "Unknown";
            var itemPrice = offer.GetProperty("price").GetDecimal();
            var productName = offer.TryGetProperty("product_name", out var name) ? name.GetString() : null;
            var condition = offer.TryGetProperty("condition", out var cond) ? cond.GetString() ?? "New" : "New";
            var itemUrl = offer.TryGetProperty("url", out var url) ? url.GetString() : null;
            var imageUrl = offer.TryGetProperty("image_url", out var img) ? img.GetString() : null;
            // A missing shipping field counts as zero cost.
            var shippingCost = offer.TryGetProperty("shipping", out var shipping) ? shipping.GetDecimal() : 0;

            // ExternalId uses the offer URL; without one, a random GUID is used, so that offer
            // gets a different id on each normalization. CurrentPrice includes shipping: 24.99
            // plus 5.00 gives 29.99. The batch summary is copied into every record's attributes.
            return new ProductDataRecord
            {
                ExternalId = itemUrl ?? Guid.NewGuid().ToString(),
                SourceSystem = SourceName,
                SourceUrl = itemUrl,
                SourceType = SourceType,
                ProductName = productName ?? $"{shopName} Offer",
                ManufacturerName = shopName,
                CurrentPrice = itemPrice + shippingCost,
                Currency = "USD",
                PriceAsOf = DateTime.UtcNow,
                ExtendedAttributes = new Dictionary<string, object>
                {
                    ["valuation_source"] = "PriceAnalytics-MultiMarket",
                    ["shop_name"] = shopName,
                    ["item_price"] = itemPrice,
                    ["shipping_cost"] = shippingCost,
                    ["total_price"] = itemPrice + shippingCost,
                    ["condition"] = condition,
                    ["price_min"] = priceMin,
                    ["price_max"] = priceMax,
                    ["price_avg"] = priceAvg,
                    ["offers_count"] = offersCount,
                    ["description"] = $"Multi-marketplace price from {shopName} - {condition}"
                },
                ImageUrl = imageUrl,
                ConfidenceScore = CalculateConfidence(offer, offersCount),
                CompletenessScore = CalculateCompleteness(offer),
                FetchedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse price offer");
            return null;
        }
    }

    /// <summary>
    /// Starts at 50 and adds a bonus by offer count, using strict thresholds, so exactly 20 offers
    /// earns 15, not 20. Each non-empty image_url, url and condition adds 10 more. Example: 12
    /// offers, with url and condition but no image, gives 50+15+20=85. The highest reachable sum is
    /// 100, so the cap only guards it. A non-string value in those fields makes GetString throw,
    /// and ParsePriceOffer drops the offer.
    /// </summary>
    private int CalculateConfidence(JsonElement offer, int offersCount)
    {
        var confidence = 50;

        // More offers = higher confidence in pricing
        if (offersCount > 20) confidence += 20;
        else if (offersCount > 10) confidence += 15;
        else if (offersCount > 5) confidence += 10;
        else if (offersCount > 2) confidence += 5;

        // Has image
        if (offer.TryGetProperty("image_url", out var img) && !string.IsNullOrEmpty(img.GetString()))
            confidence += 10;

        // Has URL
        if (offer.TryGetProperty("url", out var url) && !string.IsNullOrEmpty(url.GetString()))
            confidence += 10;

        // Has condition
        if (offer.TryGetProperty("condition", out var cond) && !string.IsNullOrEmpty(cond.GetString()))
            confidence += 10;

        return Math.Min(confidence, 100);
    }

    /// <summary>
    /// Percentage of six fields that are present, truncated toward zero: 5 of 6 gives 83.33,
    /// returned as 83. For records ParsePriceOffer returns, price is always present, so the lowest
    /// possible score is 16.
    /// </summary>
    private int CalculateCompleteness(JsonElement offer)
    {
        int total = 6;
        int complete = 0;

        if (offer.TryGetProperty("shop_name", out var shop) && !string.IsNullOrEmpty(shop.GetString())) complete++;
        if (offer.TryGetProperty("price", out _)) complete++;
        if (offer.TryGetProperty("product_name", out var name) && !string.IsNullOrEmpty(name.GetString())) complete++;
        if (offer.TryGetProperty("condition", out var cond) && !string.IsNullOrEmpty(cond.GetString())) complete++;
        if (offer.TryGetProperty("url", out var url) && !string.IsNullOrEmpty(url.GetString())) complete++;
        if (offer.TryGetProperty("image_url", out var img) && !string.IsNullOrEmpty(img.GetString())) complete++;

        return (int)((complete / (double)total) * 100);
    }
}
