/*
 * Pulls listing summaries from the eBay Browse search endpoint and turns them into
 * ProductDataRecord objects. FetchDataAsync first gets a bearer token from GetAccessTokenAsync,
 * then builds a paged search URL with BuildSearchUrl. It returns the raw JSON in a RawDataBatch
 * along with an item count and request metadata. NormalizeAsync later reads that batch's
 * itemSummaries array and maps each entry through ParseBrowseItem, which scores it with
 * CalculateConfidence and CalculateCompleteness. The token and its expiry live in instance fields
 * shared by fetches and health checks, so one token is reused until it nears expiry.
 * CheckHealthAsync follows the same token-and-search path with a one-item request and reports
 * failures in a status object instead of throwing.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// eBay Browse API ingestor for product data synchronization.
/// Uses modern OAuth 2.0 authentication and JSON format.
/// Returns full prices (unlike Marketplace Insights which only returns 10%).
/// </summary>
public class EbayBrowseIngestor : IProductDataIngestor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly EbaySettings _settings;
    private readonly ILogger<EbayBrowseIngestor> _logger;
    /// <summary>
    /// _cachedAccessToken and _tokenExpiry together form the token cache, and only
    /// GetAccessTokenAsync reads or writes them. While the token is null, the first call always
    /// requests a fresh one.
    /// </summary>
    private string? _cachedAccessToken;
    private DateTime _tokenExpiry = DateTime.MinValue;

    // API URLs
    private const string PRODUCTION_AUTH_URL = "https://api.ebay.com/identity/v1/oauth2/token";
    /// <summary>
    /// The Environment setting chooses between the production and sandbox URL pairs. Any value
    /// other than exactly "Production" selects the sandbox URLs, both here and in the auth step.
    /// </summary>
    private const string PRODUCTION_BROWSE_URL = "https://api.ebay.com/buy/browse/v1/item_summary/search";
    private const string SANDBOX_AUTH_URL = "https://api.sandbox.ebay.com/identity/v1/oauth2/token";
    private const string SANDBOX_BROWSE_URL = "https://api.sandbox.ebay.com/buy/browse/v1/item_summary/search";

    /// <summary>
    /// This text is stamped into each RawDataBatch.SourceName and each
    /// ProductDataRecord.SourceSystem, so it identifies rows produced by this class.
    /// </summary>
    public string SourceName => "eBay-Browse";
    public DataSourceType SourceType => DataSourceType.EbayApi;

    public EbayBrowseIngestor(
        IHttpClientFactory httpClientFactory,
        IOptions<EbaySettings> settings,
        ILogger<EbayBrowseIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Fetches product data from eBay Browse API.
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching data from eBay Browse API for query: {Query}", context.Query);

            // Get OAuth access token
            var accessToken = await GetAccessTokenAsync(cancellationToken);

            // The token is fetched before the URL is built. A token failure surfaces as an
            // HttpRequestException and is wrapped by the catch below like any search failure.
            var searchUrl = BuildSearchUrl(context);
            var httpClient = _httpClientFactory.CreateClient();
            // The timeout comes from settings in seconds and applies to this client's request.
            httpClient.Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);

            var request = new HttpRequestMessage(HttpMethod.Get, searchUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Every request from this class targets the US marketplace through this fixed header.
            request.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");

            var response = await httpClient.SendAsync(request, cancellationToken);
            // A non-2xx status throws HttpRequestException here, which the first catch turns into
            // an InvalidOperationException.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // The count is the length of itemSummaries, and it is 0 when the body is not valid
            // JSON or has no such array. NormalizeAsync treats a count of 0 as an empty batch.
            var recordCount = CountRecordsInJson(json);

            _logger.LogInformation("Fetched {Count} items from eBay Browse API", recordCount);

            // Query is stored as an empty string when null, even though the URL substitutes "model
            // train". ApiUrl therefore shows what was actually sent.
            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = json,
                RecordCount = recordCount,
                FetchedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, string>
                {
                    { "ApiUrl", searchUrl },
                    { "Query", context.Query ?? "" },
                    { "PageNumber", context.PageNumber.ToString() },
                    { "PageSize", context.PageSize.ToString() },
                    { "Environment", _settings.Environment }
                }
            };
        }
        catch (HttpRequestException ex)
        {
            // The HTTP failure is wrapped with the original kept as the inner exception. Other
            // exceptions, cancellation included, are logged and rethrown unchanged by the second
            // catch.
            _logger.LogError(ex, "HTTP error fetching from eBay Browse API");
            throw new InvalidOperationException("Failed to fetch from eBay Browse API: " + ex.Message, ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from eBay Browse API");
            throw;
        }
    }

    /// <summary>
    /// Normalizes JSON data to internal ProductDataRecord format.
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Normalizing {Count} items from eBay Browse API", rawData.RecordCount);

            // The batch is skipped when RecordCount is 0 even if Json holds text. This relies on
            // the count set by FetchDataAsync.
            if (string.IsNullOrEmpty(rawData.Json) || rawData.RecordCount == 0)
            {
                return Enumerable.Empty<ProductDataRecord>();
            }

            // Malformed JSON throws here, and the outer catch logs it and rethrows.
            var doc = JsonDocument.Parse(rawData.Json);
            var records = new List<ProductDataRecord>();

            // A response without itemSummaries yields an empty list rather than an error.
            if (doc.RootElement.TryGetProperty("itemSummaries", out var items))
            {
                foreach (var item in items.EnumerateArray())
                {
                    // A null result means the item lacked an id or title, or failed to parse. It
                    // is dropped so that one bad item does not fail the batch.
                    var record = ParseBrowseItem(item);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }
            }

            _logger.LogInformation("Normalized {Count} products from eBay Browse API", records.Count);
            return await Task.FromResult(records);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing eBay Browse API data");
            throw;
        }
    }

    /// <summary>
    /// Performs a health check.
    /// </summary>
    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // The clock starts before token acquisition, so ResponseTimeMs includes the token request
        // whenever the cache is empty or near expiry.
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Checking eBay Browse API health...");

            // Test with minimal request
            var accessToken = await GetAccessTokenAsync(cancellationToken);
            // Page 1 with size 1 gives limit=1 and offset=0, the smallest real search.
            var searchUrl = BuildSearchUrl(new IngestionContext
            {
                Query = "train",
                PageNumber = 1,
                PageSize = 1
            });

            var httpClient = _httpClientFactory.CreateClient();
            // The health check uses a fixed 10-second timeout instead of the configured one.
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var request = new HttpRequestMessage(HttpMethod.Get, searchUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");

            // There is no EnsureSuccessStatusCode here, because a non-2xx status is reported as
            // unhealthy with the response body. Token or network failures throw and land in the
            // catch.
            var response = await httpClient.SendAsync(request, cancellationToken);

            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("eBay Browse API health check passed ({ResponseTime}ms)", responseTime);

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
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("eBay Browse API health check failed: {StatusCode} - {Error}",
                    response.StatusCode, errorContent);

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
            // Any exception, including a failed token request or a timeout, becomes an unhealthy
            // status rather than propagating.
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogError(ex, "eBay Browse API health check failed with exception");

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

    /// <summary>
    /// Gets OAuth 2.0 access token for eBay API.
    /// </summary>
    private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // Return cached token if still valid (with 5 minute buffer)
        if (!string.IsNullOrEmpty(_cachedAccessToken) && DateTime.UtcNow < _tokenExpiry.AddMinutes(-5))
        {
            // Because of the 5-minute margin, a token with expires_in 7200 is reused for about 115
            // minutes and then replaced.
            return _cachedAccessToken;
        }

        _logger.LogDebug("Acquiring new eBay OAuth token...");

        var authUrl = _settings.Environment == "Production" ? PRODUCTION_AUTH_URL : SANDBOX_AUTH_URL;

        // Create Basic Auth header: Base64(AppId:CertId)
        var credentials = Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{_settings.AppId}:{_settings.CertId}"));

        var httpClient = _httpClientFactory.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Post, authUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);

        // This uses the client-credentials grant, which needs no user sign-in and requests the
        // single base scope.
        var formData = new Dictionary<string, string>
        {
            { "grant_type", "client_credentials" },
            { "scope", "https://api.ebay.com/oauth/api_scope" }
        };

        request.Content = new FormUrlEncodedContent(formData);

        var response = await httpClient.SendAsync(request, cancellationToken);
        // A rejected token request throws HttpRequestException. Callers either wrap it
        // (FetchDataAsync) or report it (CheckHealthAsync).
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var doc = JsonDocument.Parse(json);

        // GetProperty throws KeyNotFoundException when access_token is absent. A JSON null value
        // instead hits the InvalidOperationException.
        _cachedAccessToken = doc.RootElement.GetProperty("access_token").GetString()
            ?? throw new InvalidOperationException("Failed to get access token from eBay");

        var expiresIn = doc.RootElement.GetProperty("expires_in").GetInt32();
        // Expiry is computed from the local UTC clock at the moment the response is read, and
        // expires_in is in seconds.
        _tokenExpiry = DateTime.UtcNow.AddSeconds(expiresIn);

        _logger.LogDebug("eBay OAuth token acquired, expires at {Expiry}", _tokenExpiry);

        return _cachedAccessToken;
    }

    /// <summary>
    /// Builds the Browse API search URL.
    /// </summary>
    private string BuildSearchUrl(IngestionContext context)
    {
        var baseUrl = _settings.Environment == "Production" ? PRODUCTION_BROWSE_URL : SANDBOX_BROWSE_URL;

        // A null query becomes "model train" and is percent-encoded, for example "model train"
        // becomes "model%20train".
        var query = Uri.EscapeDataString(context.Query ?? "model train");
        var limit = Math.Min(context.PageSize, 200);
        // Pages are 1-based and the page size is capped at 200. For example, PageNumber 3 with
        // PageSize 50 gives limit=50 and offset=100, while PageNumber 2 with PageSize 500 gives
        // limit=200 and offset=200.
        var offset = (context.PageNumber - 1) * limit;

        return $"{baseUrl}?q={query}&limit={limit}&offset={offset}";
    }

    /// <summary>
    /// Parses a single item from Browse API response.
    /// </summary>
    private ProductDataRecord? ParseBrowseItem(JsonElement item)
    {
        try
        {
            // GetProperty throws when itemId or title is missing. The catch below turns that into
            // a null result and a warning.
            var itemId = item.GetProperty("itemId").GetString();
            var title = item.GetProperty("title").GetString();

            // Items with an empty id or title are skipped because they cannot be keyed or named.
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(title))
            {
                return null;
            }

            // Extract price
            decimal? price = null;
            // Price, image, seller, condition and URL are all optional, and each stays null when
            // its property is absent.
            if (item.TryGetProperty("price", out var priceObj))
            {
                if (priceObj.TryGetProperty("value", out var priceValue))
                {
                    // TryParse uses the invariant culture, so the service's dot decimal point is
                    // read the same under any process culture. A value that does not parse leaves
                    // price null.
                    if (decimal.TryParse(priceValue.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedPrice))
                    {
                        price = parsedPrice;
                    }
                }
            }

            // Extract image
            string? imageUrl = null;
            if (item.TryGetProperty("image", out var image) &&
                image.TryGetProperty("imageUrl", out var imageUrlElement))
            {
                imageUrl = imageUrlElement.GetString();
            }

            // Extract seller
            string? seller = null;
            // The seller's username is what ends up in ManufacturerName.
            if (item.TryGetProperty("seller", out var sellerObj) &&
                sellerObj.TryGetProperty("username", out var sellerElement))
            {
                seller = sellerElement.GetString();
            }

            // Extract condition
            string? condition = null;
            if (item.TryGetProperty("condition", out var conditionElement))
            {
                condition = conditionElement.GetString();
            }

            // Extract URL
            string? itemUrl = null;
            if (item.TryGetProperty("itemWebUrl", out var urlElement))
            {
                itemUrl = urlElement.GetString();
            }

            // Calculate quality scores
            var confidenceScore = CalculateConfidence(seller, imageUrl, price, condition);
            var completenessScore = CalculateCompleteness(
                !string.IsNullOrEmpty(seller),
                !string.IsNullOrEmpty(imageUrl),
                price.HasValue,
                !string.IsNullOrEmpty(condition));

            return new ProductDataRecord
            {
                ExternalId = itemId,
                SourceSystem = SourceName,
                ProductName = title,
                ManufacturerName = seller,
                CurrentPrice = price,
                ImageUrl = imageUrl,
                SourceUrl = itemUrl,
                FetchedAt = DateTime.UtcNow,
                ConfidenceScore = (int)(confidenceScore * 100),
                CompletenessScore = (int)completenessScore
            };
        }
        catch (Exception ex)
        {
            // Any exception while reading this one item yields null, so NormalizeAsync skips it
            // and continues.
            _logger.LogWarning(ex, "Failed to parse Browse API item");
            return null;
        }
    }

    /// <summary>
    /// Counts records in JSON response.
    /// </summary>
    private int CountRecordsInJson(string json)
    {
        try
        {
            // This parse serves only the count, and any parse failure maps to 0 through the catch.
            var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("itemSummaries", out var items)
                ? items.GetArrayLength()
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Calculates confidence score.
    /// </summary>
    private decimal CalculateConfidence(string? seller, string? image, decimal? price, string? condition)
    {
        // The base score is 0.5. With every field present the total is 0.5+0.15·3+0.05=1.0, and
        // Math.Min keeps the result at or below 1.0.
        decimal score = 0.5m;

        if (!string.IsNullOrEmpty(seller)) score += 0.15m;
        if (!string.IsNullOrEmpty(image)) score += 0.15m;
        // Price raises confidence only when it is positive, whereas completeness counts any parsed
        // price, including 0.
        if (price.HasValue && price > 0) score += 0.15m;
        if (!string.IsNullOrEmpty(condition)) score += 0.05m;

        return Math.Min(score, 1.0m);
    }

    /// <summary>
    /// Calculates completeness score.
    /// </summary>
    private decimal CalculateCompleteness(bool hasSeller, bool hasImage, bool hasPrice, bool hasCondition)
    {
        var filledFields = new[] { hasSeller, hasImage, hasPrice, hasCondition }.Count(f => f);
        // The result is the share of the four fields present, times 100, so it is one of 0, 25,
        // 50, 75 or 100.
        return filledFields / 4.0m * 100;
    }
}
