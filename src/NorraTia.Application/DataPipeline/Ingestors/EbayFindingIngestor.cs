/*
 * Queries the eBay Finding service's findItemsAdvanced operation through plain GET requests and
 * turns the XML reply into ProductDataRecord objects. FetchDataAsync builds the request URL with
 * BuildFindingApiUrl, which carries the App ID, paging and fixed category and listing-type
 * filters. It stores the raw XML and an item count in a RawDataBatch. NormalizeAsync parses that
 * XML and walks every item element in the root's default namespace, mapping each through
 * ParseEbayItem. ParseEbayItem guesses a manufacturer and catalog number from the title through
 * ExtractProductInfo. No state is kept between calls beyond the injected settings, client factory
 * and logger, and CheckHealthAsync sends a one-item request through the same URL builder.
 */
using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// eBay Finding API ingestor for product data synchronization.
/// Authenticates with the App ID passed in the request URL and reads XML responses.
/// </summary>
public class EbayFindingIngestor : IProductDataIngestor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly EbaySettings _settings;
    private readonly ILogger<EbayFindingIngestor> _logger;

    public string SourceName => "eBay-Finding";
    public DataSourceType SourceType => DataSourceType.EbayApi;

    public EbayFindingIngestor(
        IHttpClientFactory httpClientFactory,
        IOptions<EbaySettings> settings,
        ILogger<EbayFindingIngestor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Fetches product data from eBay Finding API.
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching data from eBay Finding API for query: {Query}", context.Query);

            var requestUrl = BuildFindingApiUrl(context);
            var httpClient = _httpClientFactory.CreateClient();
            // The timeout comes from settings in seconds. The App ID travels in the URL, so no
            // auth header is set.
            httpClient.Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);

            var response = await httpClient.GetAsync(requestUrl, cancellationToken);
            // A non-2xx status throws HttpRequestException, which the first catch wraps in an
            // InvalidOperationException.
            response.EnsureSuccessStatusCode();

            var xml = await response.Content.ReadAsStringAsync(cancellationToken);
            // The count is the number of item elements in the root's default namespace, and it is
            // 0 when the XML does not parse.
            var recordCount = CountRecordsInXml(xml);

            _logger.LogInformation("Fetched {Count} items from eBay", recordCount);

            // Unlike the JSON batch, this one fills Xml rather than Json and records no
            // environment in Metadata.
            return new RawDataBatch
            {
                SourceName = SourceName,
                Xml = xml,
                RecordCount = recordCount,
                FetchedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, string>
                {
                    { "ApiUrl", requestUrl },
                    { "Query", context.Query ?? "" },
                    { "PageNumber", context.PageNumber.ToString() },
                    { "PageSize", context.PageSize.ToString() }
                }
            };
        }
        catch (HttpRequestException ex)
        {
            // The original HTTP error is kept as the inner exception. Any other exception is
            // logged and rethrown as is.
            _logger.LogError(ex, "HTTP error fetching from eBay API");
            throw new InvalidOperationException("Failed to fetch from eBay API: " + ex.Message, ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from eBay API");
            throw;
        }
    }

    /// <summary>
    /// Normalizes XML data to internal ProductDataRecord format.
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the XML text is checked, not RecordCount, so a batch whose count failed still
            // gets parsed here.
            if (string.IsNullOrWhiteSpace(rawData.Xml))
            {
                _logger.LogWarning("Empty XML data from eBay");
                return Enumerable.Empty<ProductDataRecord>();
            }

            var records = new List<ProductDataRecord>();
            // Malformed XML throws here, and the outer catch logs it and rethrows.
            var doc = XDocument.Parse(rawData.Xml);

            // eBay Finding API uses namespace for response elements
            XNamespace ns = doc.Root?.GetDefaultNamespace() ?? XNamespace.None;

            // Find all item elements
            foreach (var item in doc.Descendants(ns + "item"))
            {
                // Cancellation stops the loop and returns the items parsed so far rather than
                // throwing.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // A single failing item is logged with its itemId, or "unknown", and skipped,
                    // so the rest of the batch survives.
                    var record = ParseEbayItem(item, ns);
                    records.Add(record);
                }
                catch (Exception ex)
                {
                    var itemId = item.Element(ns + "itemId")?.Value ?? "unknown";
                    _logger.LogWarning(ex, "Failed to parse eBay item {ItemId}", itemId);
                }
            }

            _logger.LogInformation("Normalized {Count} eBay items to ProductDataRecord format", records.Count);
            return await Task.FromResult(records);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing eBay data");
            throw;
        }
    }

    /// <summary>
    /// Performs a health check by making a minimal API request.
    /// </summary>
    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // The stopwatch starts before the URL is built, so it measures mostly the HTTP round trip.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        try
        {
            // Use the same URL that actually works - with category filter and FixedPrice
            var testContext = new IngestionContext
            {
                Query = "Athearn HO",
                PageSize = 1
            };

            var testUrl = BuildFindingApiUrl(testContext);
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            // The health check uses its own fixed 10-second timeout.
            var response = await httpClient.GetAsync(testUrl, cancellationToken);
            
            // On a non-success status the body is logged and folded into an HttpRequestException.
            // The catch below turns that into ErrorMessage, so the status code and body reach the
            // caller.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("eBay API returned {StatusCode}: {ErrorBody}", response.StatusCode, errorBody);
                throw new HttpRequestException($"eBay API error ({response.StatusCode}): {errorBody}");
            }
            response.EnsureSuccessStatusCode();
            stopwatch.Stop();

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
            // Every failure path, including timeouts and the exception thrown above, ends here as
            // an unhealthy status.
            stopwatch.Stop();

            _logger.LogError(ex, "eBay API health check failed");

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
    /// Builds the eBay Finding API URL with parameters.
    /// For sandbox testing, includes category filter (model trains) and FixedPrice filter.
    /// </summary>
    private string BuildFindingApiUrl(IngestionContext context)
    {
        var operation = "findItemsAdvanced";
        // A null query falls back to "model railroad". Only keywords is percent-encoded, and the
        // settings values are inserted as they are.
        var keywords = context.Query ?? "model railroad";

        // The page number sent is context.PageNumber + 1, so PageNumber 1 requests page 2 and
        // PageNumber 0 requests page 1.
        var url = $"{_settings.FindingApiUrl}?" +
                  $"OPERATION-NAME={operation}&" +
                  $"SERVICE-VERSION=1.0.0&" +
                  $"SECURITY-APPNAME={_settings.AppId}&" +
                  $"RESPONSE-DATA-FORMAT=XML&" +
                  $"REST-PAYLOAD&" +
                  $"keywords={Uri.EscapeDataString(keywords)}&" +
                  $"paginationInput.entriesPerPage={context.PageSize}&" +
                  $"paginationInput.pageNumber={context.PageNumber + 1}&" +
                  $"GLOBAL-ID={_settings.GlobalId}";

        // Add category filter for sandbox testing - Model Trains (category 19105)
        url += $"&categoryId=19105";

        // Add filter for FixedPrice listings (sandbox often has only one listing per query)
        url += "&itemFilter(0).name=ListingType&itemFilter(0).value=FixedPrice";

        return url;
    }

    /// <summary>
    /// Parses a single eBay item XML element.
    /// </summary>
    private ProductDataRecord ParseEbayItem(XElement item, XNamespace ns)
    {
        // A missing itemId or title becomes an empty string, and the record is still produced.
        var itemId = item.Element(ns + "itemId")?.Value ?? "";
        var title = item.Element(ns + "title")?.Value ?? "";
        var sellingStatus = item.Element(ns + "sellingStatus");
        // The price text is parsed with the invariant culture. The currency comes from the
        // currencyId attribute on the same element and defaults to "USD".
        var currentPrice = ParseDecimal(sellingStatus?.Element(ns + "currentPrice")?.Value);
        var imageUrl = item.Element(ns + "galleryURL")?.Value;
        var viewItemUrl = item.Element(ns + "viewItemURL")?.Value;
        var endTime = ParseDateTime(item.Element(ns + "listingInfo")?.Element(ns + "endTime")?.Value);

        // Extract manufacturer and catalog number from title (common eBay pattern)
        var (manufacturer, catalogNumber) = ExtractProductInfo(title);

        // Every record from this source gets ConfidenceScore 90 and IsAvailable true, whatever
        // fields were present.
        return new ProductDataRecord
        {
            ExternalId = itemId,
            SourceSystem = SourceName,
            SourceType = SourceType,
            ManufacturerName = manufacturer,
            ProductName = title,
            CatalogNumber = catalogNumber,
            CurrentPrice = currentPrice,
            Currency = sellingStatus?.Element(ns + "currentPrice")?.Attribute("currencyId")?.Value ?? "USD",
            PriceAsOf = DateTime.UtcNow,
            IsAvailable = true,
            ImageUrl = imageUrl,
            SourceUrl = viewItemUrl,
            ConfidenceScore = 90,
            FetchedAt = DateTime.UtcNow,
            ExtendedAttributes = new Dictionary<string, object>
            {
                { "ebayItemId", itemId },
                { "listingType", item.Element(ns + "listingInfo")?.Element(ns + "listingType")?.Value ?? "" },
                { "condition", item.Element(ns + "condition")?.Element(ns + "conditionDisplayName")?.Value ?? "" }
            }
        };
    }

    /// <summary>
    /// Extracts manufacturer and catalog number from eBay listing title.
    /// Common manufacturers in model railroading.
    /// </summary>
    private (string? Manufacturer, string? CatalogNumber) ExtractProductInfo(string title)
    {
        // An empty or whitespace title yields neither value.
        if (string.IsNullOrWhiteSpace(title))
            return (null, null);

        // Common model railroad manufacturers
        var manufacturers = new[] 
        { 
            "Athearn", "Bachmann", "Walthers", "Kato", "Atlas", "Micro-Trains", 
            "MTL", "Rapido", "ScaleTrains", "Intermountain" 
        };

        string? manufacturer = null;
        // Matching is a case-insensitive substring test and the first name in array order wins. If
        // a title contains two listed names, the earlier one in the array is chosen, and a short
        // name can also match inside a longer word.
        foreach (var m in manufacturers)
        {
            if (title.Contains(m, StringComparison.OrdinalIgnoreCase))
            {
                manufacturer = m;
                break;
            }
        }

        // Look for catalog number patterns (letters followed by numbers)
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string? catalogNumber = null;
        
        foreach (var word in words)
        {
            // The first word qualifies when it is 4 to 10 characters long, contains a digit and
            // uses only letters, digits or hyphens. For example, "AB-1234" qualifies, "1:87" fails
            // on the colon and "HO" fails on length.
            if (word.Length >= 4 && word.Length <= 10 && 
                word.Any(char.IsDigit) && 
                word.All(c => char.IsLetterOrDigit(c) || c == '-'))
            {
                catalogNumber = word;
                break;
            }
        }

        return (manufacturer, catalogNumber);
    }

    /// <summary>
    /// Counts records in XML response.
    /// </summary>
    private int CountRecordsInXml(string xml)
    {
        try
        {
            // This parse serves only the count, and any failure maps to 0 through the catch.
            var doc = XDocument.Parse(xml);
            XNamespace ns = doc.Root?.GetDefaultNamespace() ?? XNamespace.None;
            return doc.Descendants(ns + "item").Count();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Safely parses decimal value.
    /// </summary>
    private decimal? ParseDecimal(string? value)
    {
        // NumberStyles.Number allows thousands separators and a sign, so "1,234.50" parses as
        // 1234.50. Blank or unparseable text gives null.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Parsing uses the invariant culture, so a period is always the decimal separator.
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
            return result;

        return null;
    }

    /// <summary>
    /// Safely parses DateTime value.
    /// </summary>
    private DateTime? ParseDateTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // DateTime.TryParse uses the current culture, and text it cannot read gives null.
        if (DateTime.TryParse(value, out var result))
            return result;

        return null;
    }
}
