/*
 * Gathers a model-train manufacturer's catalog by fetching its server-rendered search and product
 * pages and turning them into ManufacturerProduct records. The manufacturer and product-line data
 * are fixed in code. ScrapeProductsAsync walks ten paged search URLs from GetSearchUrls, pausing
 * two seconds after each. Each page is read first from the embedded dataLayer JSON and, only if
 * that yields nothing, from HTML product tiles. All parsers share ParseProductTitle, ParsePrice
 * and CleanText to derive road name, number, type, scale and price from free text. Every network
 * path catches its own exceptions and returns an empty, partial or null result instead of
 * throwing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities.Model;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Scraper for Athearn (www.athearn.com).
/// Uses HttpClient + HtmlAgilityPack (HTTP+HTML pattern) for server-rendered e-commerce pages.
/// Rate limited to 1 request per 2 seconds.
/// Athearn parses product data from embedded dataLayer JavaScript JSON.
/// </summary>
public class AthearnScraper : IManufacturerScraper
{
    /// <summary>
    /// Each HTTP call gets a fresh client from this factory through CreateHttpClient, which sets
    /// the User-Agent and timeout.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<AthearnScraper> _logger;
    private const string BaseUrl = "https://www.athearn.com";
    private const string UserAgent = "NorraTia/1.0 Educational Platform (+https://norratia.example)";
    /// <summary>
    /// Applied by ScrapeProductsAsync as a fixed delay after each search page, not as a shared
    /// limiter across methods.
    /// </summary>
    private const int RateLimitMs = 2000; // 1 request per 2 seconds

    public string ManufacturerName => "Athearn";
    public string ManufacturerWebsite => BaseUrl;
    /// <summary>
    /// A new array is built on each read, so changing the returned array does not affect later
    /// reads.
    /// </summary>
    public string[] SupportedScales => new[] { "HO", "N" };

    public AthearnScraper(IHttpClientFactory httpClientFactory, ILogger<AthearnScraper> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns false only when robots.txt is fetched and a Disallow rule covers search or product
    /// pages; missing files and errors count as allowed.
    /// </summary>
    public async Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var httpClient = CreateHttpClient();
            // Check robots.txt
            var robotsResponse = await httpClient.GetAsync($"{BaseUrl}/robots.txt", cancellationToken);
            // Any non-success status, such as 404, is treated as permission.
            if (!robotsResponse.IsSuccessStatusCode)
                return true; // Assume allowed if robots.txt not found

            // Every Disallow line counts, whatever User-agent group it sits under, and empty
            // Disallow values are dropped.
            var robotsText = await robotsResponse.Content.ReadAsStringAsync(cancellationToken);
            // Check if the search or product pages (or the whole site) are disallowed
            var disallowedPaths = robotsText.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.StartsWith("Disallow:", StringComparison.OrdinalIgnoreCase))
                .Select(line => line.Substring("Disallow:".Length).Trim())
                .Where(path => path.Length > 0);
            // A rule blocks when it is a prefix of "/search?q=" or "/products/" (so "/", "/search"
            // or "/prod" all block) or when it begins with "/products" (so "/products/x" blocks).
            return !disallowedPaths.Any(path =>
                "/search?q=".StartsWith(path, StringComparison.OrdinalIgnoreCase) ||
                "/products/".StartsWith(path, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/products", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Timeouts, cancellation and network failures all land here.
            return true; // Assume allowed if check fails
        }
    }

    /// <summary>
    /// Times one GET of the home page; the elapsed time is reported whether the request succeeds,
    /// fails with a status or throws.
    /// </summary>
    public async Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var httpClient = CreateHttpClient();
            var response = await httpClient.GetAsync(BaseUrl, cancellationToken);
            stopwatch.Stop();

            // A non-success status gives a message built from the enum name, for example "HTTP
            // NotFound".
            return new ScraperHealthStatus
            {
                IsHealthy = response.IsSuccessStatusCode,
                MuseumName = ManufacturerName,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                ErrorMessage = response.IsSuccessStatusCode ? null : $"HTTP {response.StatusCode}"
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return new ScraperHealthStatus
            {
                IsHealthy = false,
                MuseumName = ManufacturerName,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Builds the manufacturer record from constants, without any network call.
    /// </summary>
    public Task<ModelManufacturer> ScrapeManufacturerInfoAsync(CancellationToken cancellationToken = default)
    {
        var manufacturer = ModelManufacturer.Create("Athearn", "ATH", "Mid-Premium");
        manufacturer.SetDetails("USA", 1946, BaseUrl);
        manufacturer.SetDescription("Athearn is a leading manufacturer of HO and N scale model trains, known for the Genesis line of highly detailed models and the Ready To Roll series for hobbyists. Founded in 1946 by Irvin Athearn in Hawthorne, California.");

        return Task.FromResult(manufacturer);
    }

    /// <summary>
    /// Returns five fixed product lines; no page is fetched.
    /// </summary>
    public Task<List<ModelProductLine>> ScrapeProductLinesAsync(CancellationToken cancellationToken = default)
    {
        // A new random id on each call, shared only by the lines built in this call.
        var tempManufacturerId = Guid.NewGuid();

        var productLines = new List<ModelProductLine>
        {
            CreateProductLine(tempManufacturerId, "Genesis", "Premium", "HO scale premium detailed models with DCC/Sound options"),
            CreateProductLine(tempManufacturerId, "Genesis 2.0", "Premium", "Latest generation Genesis with enhanced detail"),
            CreateProductLine(tempManufacturerId, "Ready To Roll", "Mid", "HO scale ready-to-run models"),
            CreateProductLine(tempManufacturerId, "Roundhouse", "Budget", "Budget-friendly HO scale models"),
            CreateProductLine(tempManufacturerId, "N Scale", "Mid", "N scale locomotive and rolling stock")
        };

        return Task.FromResult(productLines);
    }

    /// <summary>
    /// The result is whatever was collected before a failure: an exception or cancellation ends the
    /// loop, and the products gathered so far are still returned.
    /// </summary>
    public async Task<List<ManufacturerProduct>> ScrapeProductsAsync(
        string? productLine = null,
        string? scale = null,
        CancellationToken cancellationToken = default)
    {
        var products = new List<ManufacturerProduct>();
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting Athearn product catalog scrape...");

            // Athearn search pages list the products in pages of 100
            foreach (var categoryUrl in GetSearchUrls(productLine, scale))
            {
                _logger.LogInformation("Scraping category: {Url}", categoryUrl);

                // ScrapeCategoryAsync catches its own errors, so a failing page adds nothing and
                // the loop moves on to the next page.
                var categoryProducts = await ScrapeCategoryAsync(categoryUrl, cancellationToken);
                products.AddRange(categoryProducts);

                _logger.LogInformation("Found {Count} products in category", categoryProducts.Count);

                // Rate limiting - 1 request per 2 seconds
                await Task.Delay(RateLimitMs, cancellationToken);
            }

            stopwatch.Stop();
            _logger.LogInformation(
                "Athearn scrape complete: {Count} products in {Elapsed}s",
                products.Count,
                stopwatch.Elapsed.TotalSeconds
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during Athearn product scrape");
        }

        return products;
    }

    /// <summary>
    /// Builds the URL from the SKU alone and returns null on a non-success status, a parse failure
    /// or any exception.
    /// </summary>
    public async Task<ManufacturerProduct?> ScrapeProductDetailAsync(
        string sku,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var httpClient = CreateHttpClient();
            // Athearn product URL format: /products/{sku-lowercase}
            var url = $"{BaseUrl}/products/{sku.ToLowerInvariant()}";

            var response = await httpClient.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Product {Sku} not found at {Url}", sku, url);
                return null;
            }

            var html = await response.Content.ReadAsStringAsync(cancellationToken);
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(html);

            return ParseProductDetailPage(htmlDoc, sku);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scrape product detail for {Sku}", sku);
            return null;
        }
    }

    #region Private Helper Methods

    /// <summary>
    /// Always yields ten URLs of 100 results each; the product line wins over the scale, and the
    /// fixed brand query is used when both are null.
    /// </summary>
    private List<string> GetSearchUrls(string? productLine, string? scale)
    {
        var urls = new List<string>();

        // Use the search page with the product line, scale or brand as query
        var query = productLine != null ? Uri.EscapeDataString(productLine) :
                    scale != null ? Uri.EscapeDataString(scale) : "Athearn";

        // Search URL supports pagination with sz (page size) and start (offset) params
        for (var page = 0; page < 10; page++)
        {
            // Example: page 3 gives sz=100&start=300, so together the pages cover offsets 0 to
            // 999.
            var size = 100;
            var start = page * size;
            urls.Add($"{BaseUrl}/search?q={query}&sz={size}&start={start}");
        }

        return urls;
    }

    /// <summary>
    /// Returns dataLayer products when at least one is found; otherwise falls back to HTML tiles.
    /// An HTTP failure or exception yields an empty or partial list.
    /// </summary>
    private async Task<List<ManufacturerProduct>> ScrapeCategoryAsync(
        string categoryUrl,
        CancellationToken cancellationToken)
    {
        var products = new List<ManufacturerProduct>();

        try
        {
            var httpClient = CreateHttpClient();
            var response = await httpClient.GetAsync(categoryUrl, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to fetch category {Url}: {Status}", categoryUrl, response.StatusCode);
                return products;
            }

            var html = await response.Content.ReadAsStringAsync(cancellationToken);

            // Primary approach: Parse product data from dataLayer JSON embedded in the page
            // Athearn.com embeds full e-commerce impression data in GTM dataLayer format
            var dataLayerProducts = ParseDataLayerProducts(html);
            // The two sources are not merged; any dataLayer hit skips tile parsing for the page.
            if (dataLayerProducts.Count > 0)
            {
                products.AddRange(dataLayerProducts);
                _logger.LogDebug("Parsed {Count} products from dataLayer at {Url}", dataLayerProducts.Count, categoryUrl);
                return products;
            }

            // Fallback approach: Parse product tiles from the HTML
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(html);
            // SelectNodes returns null rather than an empty collection when nothing matches, hence
            // the check below.
            var productNodes = htmlDoc.DocumentNode.SelectNodes("//div[contains(@class,'ath-product-tile')]");

            if (productNodes == null)
            {
                _logger.LogDebug("No product tiles found at {Url}", categoryUrl);
                return products;
            }

            foreach (var productNode in productNodes)
            {
                var product = ParseProductCard(productNode);
                // Tiles without a readable name come back as null and are skipped.
                if (product != null)
                    products.Add(product);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scraping category {Url}", categoryUrl);
        }

        return products;
    }

    /// <summary>
    /// Reads the first object of the inline dataLayer array and maps each ecommerce impression that
    /// has a SKU and a name.
    /// </summary>
    private List<ManufacturerProduct> ParseDataLayerProducts(string html)
    {
        var products = new List<ManufacturerProduct>();

        try
        {
            // Extract dataLayer JSON from script tags using Regex
            // Pattern: dataLayer = [{ "ecommerce": { "impressions": [...] } }]
            var dataLayerPattern = @"dataLayer\s*=\s*\[(\{[^;]+\})\];";
            // The greedy capture runs from the first "{" to a "}" directly before "];" with no
            // semicolon in between, so a semicolon anywhere inside the JSON stops the match.
            var match = Regex.Match(html, dataLayerPattern, RegexOptions.Singleline);

            if (!match.Success)
                return products;

            // The captured text lacks the outer brackets, so they are added back to form a valid
            // JSON array.
            var jsonText = "[" + match.Groups[1].Value + "]";

            // Parse the JSON array
            using var jsonDoc = JsonDocument.Parse(jsonText);
            // Only the first dataLayer entry is examined; later entries are ignored.
            var dataElement = jsonDoc.RootElement.EnumerateArray().FirstOrDefault();

            if (!dataElement.TryGetProperty("ecommerce", out var ecommerce) ||
                !ecommerce.TryGetProperty("impressions", out var impressions))
            {
                return products;
            }

            if (impressions.ValueKind != JsonValueKind.Array)
                return products;

            foreach (var impression in impressions.EnumerateArray())
            {
                var skuElement = impression.TryGetProperty("sku", out var skuValue) ? skuValue.GetString() : null;
                var nameElement = impression.TryGetProperty("name", out var nameValue) ? nameValue.GetString() : null;
                // Each field is read as a JSON string; a value of another kind throws, and the
                // catch below keeps only the impressions already added.
                var priceElement = impression.TryGetProperty("price", out var priceValue) ? priceValue.GetString() : null;

                if (string.IsNullOrEmpty(skuElement) || string.IsNullOrEmpty(nameElement))
                    continue;

                // If parsing fails, price stays 0, and the Msrp line below turns that into null.
                decimal.TryParse(priceElement, NumberStyles.Number, CultureInfo.InvariantCulture, out var price);

                // Parse product title to extract properties
                var (roadName, roadNumber, productType, scale) = ParseProductTitle(nameElement);

                // Without a scale hint in the title, the product defaults to HO. Products found in
                // the dataLayer are always marked available.
                products.Add(new ManufacturerProduct
                {
                    Sku = skuElement,
                    Name = nameElement,
                    ProductType = productType,
                    Scale = scale ?? "HO",
                    RoadName = roadName,
                    RoadNumber = roadNumber,
                    Msrp = price > 0 ? price : null,
                    IsCurrentlyAvailable = true,
                    ProductUrl = $"{BaseUrl}/product/{nameElement.ToLowerInvariant().Replace(" ", "-").Replace(",", "").Replace("/", "-")}/{skuElement}.html"
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse dataLayer JSON, falling back to HTML parsing");
        }

        return products;
    }

    /// <summary>
    /// Maps one HTML tile to a product and returns null when no name is found or parsing throws.
    /// </summary>
    private ManufacturerProduct? ParseProductCard(HtmlNode productNode)
    {
        try
        {
            // Extract product name
            var nameNode = productNode.SelectSingleNode(".//h3|.//h2|.//a[contains(@class,'product-title')]");
            var name = CleanText(nameNode?.InnerText);

            if (string.IsNullOrWhiteSpace(name))
                return null;

            // Extract SKU from link
            var linkNode = productNode.SelectSingleNode(".//a[@href]");
            var href = linkNode?.GetAttributeValue("href", string.Empty);
            // Relative links get the base URL prefixed; absolute "http..." links and a missing
            // href pass through unchanged.
            var url = !string.IsNullOrEmpty(href) && !href.StartsWith("http") ? $"{BaseUrl}{href}" : href;

            // URL format: /products/{sku-lowercase}
            var skuMatch = Regex.Match(url ?? "", @"/products/([^/?\s]+)");
            // Example: "/products/ath123?x=1" gives the SKU "ATH123". Without a match the SKU
            // falls back to the product name below.
            var sku = skuMatch.Success ? skuMatch.Groups[1].Value.ToUpperInvariant() : null;

            // Extract price
            var priceNode = productNode.SelectSingleNode(".//*[contains(@class,'price')]");
            var priceText = CleanText(priceNode?.InnerText);
            var price = ParsePrice(priceText);

            // Extract image
            var imageNode = productNode.SelectSingleNode(".//img[@src]");
            var imageUrl = imageNode?.GetAttributeValue("src", string.Empty);

            // Parse product details from name
            var (roadName, roadNumber, productType, scale) = ParseProductTitle(name);

            return new ManufacturerProduct
            {
                Sku = sku ?? name,
                Name = name,
                ProductType = productType,
                Scale = scale ?? "HO",
                RoadName = roadName,
                RoadNumber = roadNumber,
                Msrp = price,
                IsCurrentlyAvailable = true,
                ImageUrl = imageUrl,
                ProductUrl = url
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse product card");
            return null;
        }
    }

    /// <summary>
    /// Parses a single product page; the SKU passed in is trusted for Sku and ProductUrl, not read
    /// from the page.
    /// </summary>
    private ManufacturerProduct? ParseProductDetailPage(HtmlDocument doc, string sku)
    {
        try
        {
            var nameNode = doc.DocumentNode.SelectSingleNode("//h1");
            var name = CleanText(nameNode?.InnerText);

            if (string.IsNullOrWhiteSpace(name))
                return null;

            var descNode = doc.DocumentNode.SelectSingleNode("//*[contains(@class,'product-description')]");
            // CleanText returns an empty string, not null, when the node is missing, so
            // Description is "" rather than null and the flags below are false.
            var description = CleanText(descNode?.InnerText);

            var priceNode = doc.DocumentNode.SelectSingleNode("//*[contains(@class,'price')]");
            var priceText = CleanText(priceNode?.InnerText);
            var price = ParsePrice(priceText);

            var imageNode = doc.DocumentNode.SelectSingleNode("//img[contains(@class,'product-image')]/@src");
            var imageUrl = imageNode?.GetAttributeValue("src", string.Empty);

            var (roadName, roadNumber, productType, scale) = ParseProductTitle(name);

            // Check for DCC/Sound mentions in description
            var dccEquipped = description?.Contains("DCC", StringComparison.OrdinalIgnoreCase) ?? false;
            var soundEquipped = description?.Contains("Sound", StringComparison.OrdinalIgnoreCase) ?? false;

            return new ManufacturerProduct
            {
                Sku = sku.ToUpperInvariant(),
                Name = name,
                Description = description,
                ProductType = productType,
                Scale = scale ?? "HO",
                RoadName = roadName,
                RoadNumber = roadNumber,
                Msrp = price,
                IsCurrentlyAvailable = true,
                ImageUrl = imageUrl,
                ProductUrl = $"{BaseUrl}/products/{sku.ToLowerInvariant()}",
                DccEquipped = dccEquipped,
                SoundEquipped = soundEquipped
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse product detail page for {Sku}", sku);
            return null;
        }
    }

    /// <summary>
    /// Classifies a title by substring and regex checks. Each category keeps only its first hit,
    /// and any field without a hit stays null.
    /// </summary>
    private (string? roadName, string? roadNumber, string? productType, string? scale) ParseProductTitle(string title)
    {
        string? roadName = null;
        string? roadNumber = null;
        string? productType = null;
        string? scale = null;

        // Extract scale
        if (title.Contains("N Scale", StringComparison.OrdinalIgnoreCase))
            scale = "N";
        else if (title.Contains("HO Scale", StringComparison.OrdinalIgnoreCase) || title.Contains("HO ", StringComparison.OrdinalIgnoreCase))
            scale = "HO";

        // Extract product type
        if (title.Contains("Locomotive", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("SD", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("GP", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("ES44", StringComparison.OrdinalIgnoreCase))
            productType = "Locomotive";
        else if (title.Contains("Boxcar", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("Box Car", StringComparison.OrdinalIgnoreCase))
            productType = "FreightCar";
        else if (title.Contains("Hopper", StringComparison.OrdinalIgnoreCase))
            productType = "FreightCar";
        else if (title.Contains("Tank", StringComparison.OrdinalIgnoreCase))
            productType = "FreightCar";
        else if (title.Contains("Gondola", StringComparison.OrdinalIgnoreCase))
            productType = "FreightCar";
        else if (title.Contains("Flat", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("TOFC", StringComparison.OrdinalIgnoreCase))
            productType = "FreightCar";
        else if (title.Contains("Caboose", StringComparison.OrdinalIgnoreCase))
            productType = "FreightCar";
        else if (title.Contains("Passenger", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("Coach", StringComparison.OrdinalIgnoreCase))
            productType = "PassengerCar";

        // Try to extract road name (common patterns)
        foreach (var road in new[] { "UP", "BNSF", "CSX", "NS", "CN", "CP", "ATSF", "SP", "BN", "Amtrak", "Union Pacific", "Norfolk Southern" })
        {
            // Word boundaries keep "UP" from matching inside "GROUP", and "BN" does not match
            // inside "BNSF". The first road in list order wins.
            if (Regex.IsMatch(title, $@"\b{Regex.Escape(road)}\b", RegexOptions.IgnoreCase))
            {
                roadName = road;
                break;
            }
        }

        // Extract road number (pattern: #1234)
        var numberMatch = Regex.Match(title, @"#(\d+)");
        if (numberMatch.Success)
            roadNumber = numberMatch.Groups[1].Value;

        return (roadName, roadNumber, productType, scale);
    }

    /// <summary>
    /// Returns the first number found, with thousands separators removed, or null when the text is
    /// blank or has no parsable number.
    /// </summary>
    private decimal? ParsePrice(string? priceText)
    {
        if (string.IsNullOrWhiteSpace(priceText))
            return null;

        // Extract numeric value from price text (e.g., "$69.99" → 69.99)
        var priceMatch = Regex.Match(priceText, @"\$?([\d,]+\.?\d*)");
        if (priceMatch.Success && decimal.TryParse(priceMatch.Groups[1].Value.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
            return price;

        return null;
    }

    /// <summary>
    /// Never returns null: blank input gives an empty string.
    /// </summary>
    private string CleanText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Trimming happens before the newline replacement, so end-of-text line breaks are removed
        // rather than turned into spaces. The double-space pass runs once, so four spaces collapse
        // only to two.
        return System.Web.HttpUtility.HtmlDecode(text)
            .Trim()
            .Replace("\n", " ")
            .Replace("\r", " ")
            .Replace("  ", " ");
    }

    private ModelProductLine CreateProductLine(Guid manufacturerId, string name, string tier, string description)
    {
        var productLine = ModelProductLine.Create(manufacturerId, name, tier);
        productLine.SetDescription(description);
        return productLine;
    }

    /// <summary>
    /// The User-Agent is added to a brand-new client on each call, so the header is not duplicated,
    /// and each request may run up to 30 seconds.
    /// </summary>
    private HttpClient CreateHttpClient()
    {
        var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        client.Timeout = TimeSpan.FromSeconds(30);
        return client;
    }

    #endregion
}
