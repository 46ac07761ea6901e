/*
 * Runs the product lookups against a RapidAPI-hosted barcode service and turns its JSON into
 * ProductDataRecord objects. SearchByNameAsync wraps the query in an IngestionContext and sends it
 * to FetchDataAsync, which builds the URL, sends the request and returns the raw JSON in a
 * RawDataBatch. NormalizeAsync then walks that JSON's "productlist" array and calls
 * ParseEanProduct for each item. LookupBarcodeAsync is a separate path for one product and returns
 * null on any failure. The only state the methods share is the settings read in the constructor,
 * and each call creates its own HttpClient from the factory.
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
/// EAN Lookup API ingestor - barcode/UPC/EAN product data
/// Integrates with EAN Lookup from RapidAPI Hub
/// </summary>
public class EanLookupIngestor : IProductDataIngestor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly RapidApiSettings _settings;
    private readonly ILogger<EanLookupIngestor> _logger;

    public string SourceName => "EAN-Lookup";
    public DataSourceType SourceType => DataSourceType.BarcodeLookup;

    public EanLookupIngestor(
        IHttpClientFactory httpClientFactory,
        IOptions<RapidApiSettings> settings,
        ILogger<EanLookupIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        // The options value is read once here, and every request reuses this snapshot for the key,
        // host, base URL and timeout.
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Fetch product data from EAN Lookup API via RapidAPI
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(
        IngestionContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching data from EAN Lookup API for query: {Query}", context.Query);

            // A null query becomes "model train" inside BuildRequestUrl, so this method never
            // sends an empty name parameter for a null query.
            var requestUrl = BuildRequestUrl(context);
            var httpClient = _httpClientFactory.CreateClient();
            // The timeout is set on a freshly created client before it sends anything, because
            // HttpClient refuses Timeout changes after its first request.
            httpClient.Timeout = TimeSpan.FromSeconds(_settings.EanLookup.TimeoutSeconds);

            // Add RapidAPI authentication headers
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.EanLookup.Host);

            var response = await httpClient.SendAsync(request, cancellationToken);
            // A non-2xx status throws HttpRequestException here, and the first catch below wraps
            // it in an InvalidOperationException.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            // Count records from JSON response
            var recordCount = CountRecordsInJson(content);

            _logger.LogInformation("Fetched {Count} items from EAN Lookup API", recordCount);

            // The batch keeps the content as a string, so callers must run NormalizeAsync to get
            // records. The metadata records a null query as "".
            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = content,
                RecordCount = recordCount,
                FetchedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, string>
                {
                    { "ApiUrl", requestUrl },
                    { "Query", context.Query ?? "" },
                    { "PageNumber", context.PageNumber.ToString() },
                    { "RapidApiHost", _settings.EanLookup.Host }
                }
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching from EAN Lookup API");
            // Only HTTP failures are wrapped. Timeouts and cancellations surface as
            // TaskCanceledException, which the next catch logs and rethrows unchanged.
            throw new InvalidOperationException($"Failed to fetch from EAN Lookup API: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from EAN Lookup API");
            throw;
        }
    }

    /// <summary>
    /// Look up product by barcode (EAN/UPC)
    /// </summary>
    public async Task<ProductDataRecord?> LookupBarcodeAsync(
        string barcode,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Looking up barcode: {Barcode}", barcode);

            // This uses the barcode-lookup operation, and the barcode is escaped so characters
            // like '&' cannot break the query string.
            var requestUrl = $"{_settings.EanLookup.BaseUrl}/api?op=barcode-lookup&ean={Uri.EscapeDataString(barcode)}&format=json";
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(_settings.EanLookup.TimeoutSeconds);

            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.EanLookup.Host);

            var response = await httpClient.SendAsync(request, cancellationToken);

            // Unlike FetchDataAsync, a failed status gives null instead of an exception.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Barcode lookup failed with status {StatusCode}", response.StatusCode);
                return null;
            }

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var data = JsonDocument.Parse(jsonContent);

            // Parse the single product
            if (data.RootElement.TryGetProperty("product", out var productElement))
            {
                // The response has the product wrapped under "product". The caller's barcode is
                // passed in, so it wins over any "ean" inside the JSON.
                return ParseEanProduct(productElement, barcode);
            }
            else if (data.RootElement.TryGetProperty("name", out _))
            {
                // Some APIs return the product directly
                return ParseEanProduct(data.RootElement, barcode);
            }

            // A root with neither "product" nor "name" is treated as not found.
            _logger.LogWarning("No product found for barcode: {Barcode}", barcode);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error looking up barcode: {Barcode}", barcode);
            // Every exception here, cancellation and bad JSON included, becomes null, so callers
            // cannot tell an error from a missing product.
            return null;
        }
    }

    /// <summary>
    /// Search products by name
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> SearchByNameAsync(
        string productName,
        int page = 0,
        CancellationToken cancellationToken = default)
    {
        // The page defaults to 0 and is passed through unchanged into the request URL.
        var context = new IngestionContext
        {
            Query = productName,
            PageNumber = page
        };

        // Errors from FetchDataAsync and NormalizeAsync are not caught here and reach the caller.
        var rawData = await FetchDataAsync(context, cancellationToken);
        return await NormalizeAsync(rawData, cancellationToken);
    }

    /// <summary>
    /// Normalize EAN Lookup JSON to standard ProductDataRecord format
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(
        RawDataBatch rawData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Normalizing {Count} items from EAN Lookup API", rawData.RecordCount);

            // A null or empty payload yields an empty sequence without parsing.
            if (string.IsNullOrEmpty(rawData.Json))
            {
                _logger.LogWarning("No JSON data to normalize");
                return Enumerable.Empty<ProductDataRecord>();
            }

            var jsonDoc = JsonDocument.Parse(rawData.Json);
            var records = new List<ProductDataRecord>();

            // EAN Lookup API typically returns a list of products
            if (jsonDoc.RootElement.TryGetProperty("productlist", out var productList))
            {
                // Only the "productlist" shape produces records, so a single-product response
                // gives none here. If "productlist" is not an array, the exception is logged and
                // rethrown.
                foreach (var item in productList.EnumerateArray())
                {
                    // GetString throws if "ean" holds a number or other non-string value. That
                    // happens outside ParseEanProduct's own catch, so it aborts the whole batch.
                    var barcode = item.TryGetProperty("ean", out var eanElement)
                        ? eanElement.GetString()
                        : null;

                    // Items without a usable name come back as null and are skipped.
                    var record = ParseEanProduct(item, barcode);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }
            }

            _logger.LogInformation("Normalized {Count} products from EAN Lookup API", records.Count);

            // All work above is synchronous; the result is only wrapped to fit the async
            // signature.
            return await Task.FromResult(records);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing EAN Lookup API data");
            throw;
        }
    }

    /// <summary>
    /// Parse an EAN Lookup product from JSON element
    /// </summary>
    private ProductDataRecord? ParseEanProduct(JsonElement item, string? barcode)
    {
        try
        {
            // Get product name
            var name = item.TryGetProperty("name", out var nameElement)
                ? nameElement.GetString()
                : null;

            // A name is the one required field; without it the item yields no record.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Get barcode/EAN
            var ean = barcode;
            // The JSON's "ean" is used only when the caller supplied no barcode.
            if (string.IsNullOrEmpty(ean) && item.TryGetProperty("ean", out var eanElement))
            {
                ean = eanElement.GetString();
            }

            // Get category
            var category = item.TryGetProperty("categoryName", out var categoryElement)
                ? categoryElement.GetString()
                : null;

            // Get category ID
            var categoryId = item.TryGetProperty("categoryId", out var categoryIdElement)
                ? categoryIdElement.GetString()
                : null;

            // Get issuing country
            var issuingCountry = item.TryGetProperty("issuingCountry", out var countryElement)
                ? countryElement.GetString()
                : null;

            // With no EAN, ExternalId is a new GUID each time, so the same product gets a
            // different id on every run. In that case deduplication relies only on the
            // fingerprint.
            return new ProductDataRecord
            {
                ExternalId = ean ?? Guid.NewGuid().ToString(),
                SourceSystem = SourceName,
                ProductName = name,
                UpcBarcode = ean,
                FetchedAt = DateTime.UtcNow,
                ExtendedAttributes = new Dictionary<string, object>
                {
                    { "Category", category ?? "" },
                    { "CategoryId", categoryId ?? "" },
                    { "IssuingCountry", issuingCountry ?? "" }
                },
                ConfidenceScore = (int)(CalculateConfidence(ean, category, issuingCountry) * 100),
                CompletenessScore = (int)CalculateCompleteness(!string.IsNullOrEmpty(ean), !string.IsNullOrEmpty(category), !string.IsNullOrEmpty(issuingCountry)),
                Fingerprint = GenerateFingerprint(name, ean)
            };
        }
        catch (Exception ex)
        {
            // A failure while parsing, such as a non-string "name", gives null and the item is
            // dropped from the results.
            _logger.LogWarning(ex, "Failed to parse EAN product");
            return null;
        }
    }

    /// <summary>
    /// Build request URL for EAN Lookup API
    /// </summary>
    private string BuildRequestUrl(IngestionContext context)
    {
        var baseUrl = _settings.EanLookup.BaseUrl;
        // Only a null query falls back to the default term. An empty string is escaped and sent as
        // an empty name.
        var searchTerm = Uri.EscapeDataString(context.Query ?? "model train");
        var pageNumber = context.PageNumber;

        return $"{baseUrl}/api?op=product-search&name={searchTerm}&page={pageNumber}&format=json";
    }

    /// <summary>
    /// Count records in JSON response
    /// </summary>
    private int CountRecordsInJson(string json)
    {
        try
        {
            // Malformed JSON reaches the catch below and counts as 0 instead of failing the fetch.
            var jsonDoc = JsonDocument.Parse(json);

            // Check for totalproducts property
            if (jsonDoc.RootElement.TryGetProperty("totalproducts", out var totalElement))
            {
                // "totalproducts" is checked before "productlist", and GetInt32 throws on a
                // non-integer value, which also yields 0.
                return totalElement.GetInt32();
            }

            // Or count productlist array
            if (jsonDoc.RootElement.TryGetProperty("productlist", out var productList))
            {
                return productList.GetArrayLength();
            }

            // Single product response
            if (jsonDoc.RootElement.TryGetProperty("name", out _) ||
                jsonDoc.RootElement.TryGetProperty("product", out _))
            {
                // A single-product response counts as one record, though NormalizeAsync will not
                // return it.
                return 1;
            }

            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Calculate confidence score (0.0-1.0)
    /// </summary>
    private decimal CalculateConfidence(string? barcode, string? category, string? country)
    {
        // The result starts at 0.5 with no optional fields. With all three present it reaches
        // exactly 1.0 (0.5+0.2+0.15+0.15), so Math.Min only guards the upper bound.
        decimal confidence = 0.5m;

        if (!string.IsNullOrEmpty(barcode)) confidence += 0.2m;
        if (!string.IsNullOrEmpty(category)) confidence += 0.15m;
        if (!string.IsNullOrEmpty(country)) confidence += 0.15m;

        return Math.Min(confidence, 1.0m);
    }

    /// <summary>
    /// Calculate completeness score
    /// </summary>
    private decimal CalculateCompleteness(bool hasBarcode, bool hasCategory, bool hasCountry)
    {
        var fields = new[] { hasBarcode, hasCategory, hasCountry };
        var filledFields = fields.Count(f => f);
        // Casting to decimal before dividing avoids integer division, which would make 2/3 equal
        // 0. The result ranges from 0 to 100.
        return (decimal)filledFields / fields.Length * 100;
    }

    /// <summary>
    /// Generate a fingerprint for deduplication
    /// </summary>
    private string GenerateFingerprint(string name, string? barcode)
    {
        // Lowercasing makes names that differ only in case match. A missing barcode leaves a
        // trailing "|", so "Train" with no EAN gives "train|".
        var fingerprintText = $"{name}|{barcode}".ToLowerInvariant();
        // This is a reversible Base64 encoding of the text, not a hash, so longer names give
        // longer fingerprints.
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fingerprintText));
    }

    /// <summary>
    /// Check API health
    /// </summary>
    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // The start time is taken outside the try, so the catch can also report elapsed time.
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Checking EAN Lookup API health...");

            // Try a simple search to test the API
            var requestUrl = $"{_settings.EanLookup.BaseUrl}/api?op=product-search&name=test&page=0&format=json";

            var httpClient = _httpClientFactory.CreateClient();
            // The probe uses a fixed 10-second limit instead of the configured TimeoutSeconds.
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("X-RapidAPI-Key", _settings.ApiKey);
            request.Headers.Add("X-RapidAPI-Host", _settings.EanLookup.Host);

            var response = await httpClient.SendAsync(request, cancellationToken);

            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            // Any 2xx status counts as healthy; the response body is not inspected.
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("EAN Lookup API health check passed ({ResponseTime}ms)", responseTime);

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
                // The error body goes into both the log and ErrorMessage, so the caller sees the
                // service's own error text.
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("EAN Lookup API health check failed: {StatusCode} - {Error}", response.StatusCode, error);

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
            // On a timeout this elapsed time is close to the 10-second limit, so ResponseTimeMs
            // reads about 10000.
            var responseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogError(ex, "EAN Lookup API health check failed with exception");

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
