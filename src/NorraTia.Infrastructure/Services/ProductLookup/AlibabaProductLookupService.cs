/*
 * Searches AliExpress product listings through a RapidAPI endpoint and turns each returned item
 * into a ProductLookupResult. UPC and SKU lookups build a query string, pass it to SearchAsync and
 * keep only the first hit. SearchAsync appends " model train" and sends a request only when a
 * RapidAPI key is configured. The response is parsed from several possible JSON shapes, mapped
 * field by field using fallback property names, then enriched with scale, type, DCC and brand
 * guesses taken from the title. HTTP and parse failures are logged and produce an empty list
 * instead of an exception.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.ProductLookup;

public class AlibabaProductLookupService : IProductLookupService
{
    private readonly ILogger<AlibabaProductLookupService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read once from "RapidAPI:ApiKey" and null when absent; whether it is non-empty decides if
    /// SearchAsync sends any request.
    /// </summary>
    private readonly string? _rapidApiKey;
    private readonly string? _aliexpressAppKey;
    /// <summary>
    /// The same host goes into both the request URL and the x-rapidapi-host header, so the two
    /// always match.
    /// </summary>
    private readonly string _rapidApiHost = "aliexpress-datahub.p.rapidapi.com";

    public AlibabaProductLookupService(
        ILogger<AlibabaProductLookupService> logger,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _rapidApiKey = configuration["RapidAPI:ApiKey"];
        _aliexpressAppKey = configuration["ProductLookup:AliExpress:AppKey"];
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Reports true when either key is non-empty; no request is made to confirm that the
        // service responds.
        return Task.FromResult(!string.IsNullOrEmpty(_rapidApiKey) || !string.IsNullOrEmpty(_aliexpressAppKey));
    }

    public async Task<ProductLookupResult?> LookupByUpcAsync(string upc, CancellationToken cancellationToken = default)
    {
        var results = await SearchAsync(upc, cancellationToken);
        // Returns the first of at most 15 parsed items, or null when the search yields nothing.
        return results.FirstOrDefault();
    }

    public async Task<ProductLookupResult?> LookupBySkuAsync(string manufacturer, string sku, CancellationToken cancellationToken = default)
    {
        // A blank manufacturer leaves the SKU alone; "Kato" and "10-1234" become "Kato 10-1234",
        // which SearchAsync then sends as "Kato 10-1234 model train".
        var query = string.IsNullOrWhiteSpace(manufacturer) ? sku : $"{manufacturer} {sku}";
        var results = await SearchAsync(query, cancellationToken);
        return results.FirstOrDefault();
    }

    public async Task<IEnumerable<ProductLookupResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // Null or whitespace queries return at once, with no request and no log entry.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Enumerable.Empty<ProductLookupResult>();
        }

        // Add model railroad context to search
        var searchQuery = $"{query} model train";

        // Only the RapidAPI key is checked here; without it the search ends with a debug log and
        // no results.
        if (!string.IsNullOrEmpty(_rapidApiKey))
        {
            return await SearchViaRapidApiAsync(searchQuery, cancellationToken);
        }

        _logger.LogDebug("Alibaba/AliExpress API not configured");
        return Enumerable.Empty<ProductLookupResult>();
    }

    private async Task<IEnumerable<ProductLookupResult>> SearchViaRapidApiAsync(string query, CancellationToken cancellationToken)
    {
        var results = new List<ProductLookupResult>();

        try
        {
            var client = _httpClientFactory.CreateClient();
            
            // HttpUtility.UrlEncode writes spaces as '+', so "Kato model train" is sent as
            // "Kato+model+train"; only the first results page is requested.
            var encodedQuery = System.Web.HttpUtility.UrlEncode(query);
            var url = $"https://{_rapidApiHost}/item_search?q={encodedQuery}&page=1&sort=default";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("x-rapidapi-key", _rapidApiKey);
            request.Headers.Add("x-rapidapi-host", _rapidApiHost);

            _logger.LogInformation("🔍 AliExpress search: {Query}", query);

            var response = await client.SendAsync(request, cancellationToken);

            // A non-success status is logged and returns the still-empty list, with no retry.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("AliExpress search failed: {StatusCode}", response.StatusCode);
                return results;
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            results.AddRange(ParseSearchResults(content));

            _logger.LogInformation("✅ AliExpress found {Count} products", results.Count);
        }
        catch (Exception ex)
        {
            // Every exception type ends up here, including cancellation of the token, so callers
            // get the results gathered so far (normally none) rather than an exception.
            _logger.LogError(ex, "Error searching AliExpress for {Query}", query);
        }

        return results;
    }

    private IEnumerable<ProductLookupResult> ParseSearchResults(string json)
    {
        var results = new List<ProductLookupResult>();

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Handle different response formats
            JsonElement products;
            // Items are taken from result.resultList or result.products, otherwise from top-level
            // items or products; when "result" exists but holds neither, the top-level names are
            // not tried.
            if (root.TryGetProperty("result", out var resultObj))
            {
                if (!resultObj.TryGetProperty("resultList", out products) &&
                    !resultObj.TryGetProperty("products", out products))
                {
                    return results;
                }
            }
            else if (!root.TryGetProperty("items", out products) &&
                     !root.TryGetProperty("products", out products))
            {
                return results;
            }

            // The cap of 15 is applied before ParseProduct filters items, so titleless items still
            // count toward it and fewer than 15 results may come back.
            foreach (var item in products.EnumerateArray().Take(15))
            {
                var result = ParseProduct(item);
                if (result != null)
                {
                    results.Add(result);
                }
            }
        }
        catch (JsonException ex)
        {
            // Only JSON syntax errors are handled here; malformed JSON fails in Parse before any
            // item is read, so the list stays empty.
            _logger.LogWarning(ex, "Failed to parse AliExpress response");
        }

        return results;
    }

    private ProductLookupResult? ParseProduct(JsonElement item)
    {
        // Both timestamps use UTC, taken when the item is parsed rather than when the response
        // arrived.
        var result = new ProductLookupResult
        {
            Source = "AliExpress",
            LookupAt = DateTime.UtcNow
        };

        // Product title
        if (item.TryGetProperty("title", out var title) ||
            item.TryGetProperty("product_title", out title) ||
            item.TryGetProperty("productTitle", out title))
        {
            // The || chain stops at the first property name present, so an empty "title" wins over
            // a filled "productTitle" and the item is then rejected below.
            result.ProductName = title.GetString() ?? string.Empty;
        }

        if (string.IsNullOrEmpty(result.ProductName))
        {
            // Items without a usable title are dropped, since the keyword inference below needs
            // the name.
            return null;
        }

        // Product ID (can be used as SKU)
        if (item.TryGetProperty("item_id", out var itemId) ||
            item.TryGetProperty("productId", out itemId) ||
            item.TryGetProperty("product_id", out itemId))
        {
            // JsonElement.ToString gives the raw text for numbers and the plain value for strings,
            // so numeric and string IDs end up in the same form.
            result.ManufacturerSku = itemId.ToString();
        }

        // Price (stored in cents)
        if (item.TryGetProperty("sale_price", out var price) ||
            item.TryGetProperty("target_sale_price", out price) ||
            item.TryGetProperty("price", out price))
        {
            decimal? priceValue = null;
            // Prices that are neither number nor string, such as null, leave the street price
            // unset.
            if (price.ValueKind == JsonValueKind.Number)
            {
                priceValue = price.GetDecimal();
            }
            else if (price.ValueKind == JsonValueKind.String)
            {
                // String prices such as "US $12.99" have the "$" and "US" removed before parsing,
                // leaving "12.99". Parsing uses the invariant culture, so the dot is the decimal
                // point whatever the host's culture.
                if (decimal.TryParse(price.GetString()?.Replace("$", "").Replace("US", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var p))
                {
                    priceValue = p;
                }
            }

            if (priceValue.HasValue)
            {
                // The cast truncates rather than rounds: 12.999 becomes 1299.9 and then 1299
                // cents.
                result.StreetPriceCents = (int)(priceValue.Value * 100);
                // The currency is assumed to be USD; the MSRP block below sets the same field, so
                // the two prices share it.
                result.MsrpCurrency = "USD";
                result.PriceAsOf = DateTime.UtcNow;
            }
        }

        // Original price (MSRP)
        if (item.TryGetProperty("original_price", out var origPrice) ||
            item.TryGetProperty("target_original_price", out origPrice))
        {
            decimal? msrpValue = null;
            if (origPrice.ValueKind == JsonValueKind.Number)
            {
                msrpValue = origPrice.GetDecimal();
            }
            else if (origPrice.ValueKind == JsonValueKind.String)
            {
                if (decimal.TryParse(origPrice.GetString()?.Replace("$", "").Replace("US", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var mp))
                {
                    msrpValue = mp;
                }
            }

            if (msrpValue.HasValue)
            {
                // Converted exactly as the street price, so 15.50 becomes 1550 cents.
                result.MsrpCents = (int)(msrpValue.Value * 100);
                result.MsrpCurrency = "USD";
            }
        }

        // Image
        if (item.TryGetProperty("product_main_image_url", out var image) ||
            item.TryGetProperty("imageUrl", out image) ||
            item.TryGetProperty("image", out image) ||
            item.TryGetProperty("productImage", out image))
        {
            var imageUrl = image.GetString();
            if (!string.IsNullOrEmpty(imageUrl))
            {
                // Ensure https
                if (imageUrl.StartsWith("//"))
                {
                    imageUrl = "https:" + imageUrl;
                }
                result.ImageUrls.Add(imageUrl);
            }
        }

        // Product URL
        if (item.TryGetProperty("product_detail_url", out var url) ||
            item.TryGetProperty("productUrl", out url) ||
            item.TryGetProperty("detail_url", out url))
        {
            result.ProductUrl = url.GetString();
        }

        // Shop/Store name (as potential manufacturer hint)
        if (item.TryGetProperty("store_name", out var store) ||
            item.TryGetProperty("sellerName", out store))
        {
            // The store name is only a default and is replaced if ExtractModelRailroadInfo finds a
            // known brand in the title.
            result.Manufacturer = store.GetString();
        }

        // Try to extract manufacturer from product name if known model railroad brand
        ExtractModelRailroadInfo(result);

        return result;
    }

    private void ExtractModelRailroadInfo(ProductLookupResult result)
    {
        // Matching is plain substring search on the upper-cased title, and within scale and within
        // type the first matching branch wins. HO is tested before O, so "HO SCALE", which also
        // contains "O SCALE", is classed as HO. Titles that match nothing keep Scale and Type
        // unset.
        var nameUpper = result.ProductName.ToUpperInvariant();

        // Detect scale
        if (nameUpper.Contains("HO SCALE") || nameUpper.Contains("1:87") || nameUpper.Contains("1/87"))
            result.Scale = "HO";
        else if (nameUpper.Contains("N SCALE") || nameUpper.Contains("1:160") || nameUpper.Contains("1/160"))
            result.Scale = "N";
        else if (nameUpper.Contains("O SCALE") || nameUpper.Contains("1:48") || nameUpper.Contains("1/48"))
            result.Scale = "O";
        else if (nameUpper.Contains("G SCALE") || nameUpper.Contains("1:22.5"))
            result.Scale = "G";
        else if (nameUpper.Contains("Z SCALE") || nameUpper.Contains("1:220"))
            result.Scale = "Z";

        // Detect type
        if (nameUpper.Contains("LOCOMOTIVE") || nameUpper.Contains("ENGINE") || nameUpper.Contains("LOCO"))
            result.Type = "Locomotive";
        else if (nameUpper.Contains("BOXCAR") || nameUpper.Contains("HOPPER") ||
                 nameUpper.Contains("TANK CAR") || nameUpper.Contains("GONDOLA") ||
                 nameUpper.Contains("FREIGHT"))
            result.Type = "FreightCar";
        else if (nameUpper.Contains("PASSENGER") || nameUpper.Contains("COACH"))
            result.Type = "PassengerCar";
        else if (nameUpper.Contains("CABOOSE"))
            result.Type = "Caboose";

        // Detect DCC/Sound
        result.HasDcc = nameUpper.Contains("DCC") || nameUpper.Contains("DIGITAL");
        // Both flags are always assigned here, so they become false when the title lacks the
        // keywords; "DIGITAL" also sets HasDcc.
        result.HasSound = nameUpper.Contains("SOUND");

        // Common manufacturers
        var knownBrands = new[] { "KATO", "TOMIX", "GREENMAX", "MICROACE", "BACHMANN",
            "PIKO", "ROCO", "FLEISCHMANN", "MÄRKLIN", "MARKLIN" };

        // Array order decides ties: the first brand found in the title wins and replaces any store
        // name set earlier.
        foreach (var brand in knownBrands)
        {
            if (nameUpper.Contains(brand))
            {
                // The brand is lower-cased, then title-cased with the current culture, so "KATO"
                // becomes "Kato" and "MÄRKLIN" becomes "Märklin".
                result.Manufacturer = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(brand.ToLower());
                break;
            }
        }
    }
}
