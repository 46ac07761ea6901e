using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities.Model;
using NorraTia.Application.Interfaces;
using System.Text.RegularExpressions;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Walthers Model Railroad Scraper.
/// Implements price extraction and product cataloging.
/// Supports the major Walthers brands: Proto, Mainline, Trainline, SceneMaster, Cornerstone.
/// </summary>
public class WalthersScraper : IManufacturerScraper
{
    /// <summary>
    /// The scraper does no request work itself; searches, SKU lookups and health probes all go
    /// through this service.
    /// </summary>
    private readonly IWalthersScraperService _walthersService;
    private readonly ILogger<WalthersScraper> _logger;
    private const string BaseUrl = "https://www.walthers.com";
    /// <summary>
    /// Pause after every catalogue query, so a full run of eleven queries spends at least 22
    /// seconds just waiting.
    /// </summary>
    private const int RateLimitMs = 2000;

    public string ManufacturerName => "Walthers";
    public string ManufacturerWebsite => BaseUrl;
    /// <summary>
    /// A new array is built on each read, so callers can change their copy without affecting later
    /// reads.
    /// </summary>
    public string[] SupportedScales => new[] { "HO", "N", "O", "Z" };

    public WalthersScraper(IWalthersScraperService walthersService, ILogger<WalthersScraper> logger)
    {
        _walthersService = walthersService;
        _logger = logger;
    }

    /// <summary>
    /// Always reports scraping as allowed; nothing is checked before a scrape runs.
    /// </summary>
    public Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    public async Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var (isHealthy, errorMessage, responseTimeMs) = await _walthersService.CheckEndpointHealthAsync(cancellationToken);
        return new ScraperHealthStatus
        {
            IsHealthy = isHealthy,
            MuseumName = ManufacturerName,
            ResponseTimeMs = responseTimeMs,
            ErrorMessage = errorMessage
        };
    }

    public Task<ModelManufacturer?> ScrapeManufacturerInfoAsync(CancellationToken cancellationToken = default)
    {
        // Built fresh on each call, so every call returns a separate manufacturer object.
        var manufacturer = ModelManufacturer.Create(ManufacturerName, "WAL", "Mid-Premium");
        manufacturer.SetDetails("USA", 1932, BaseUrl);
        manufacturer.SetDescription("Wm. K. Walthers, Inc. is the largest manufacturer and distributor of model railroad products in North America. Known for Proto series locomotives, Mainline rolling stock, and SceneMaster structures. Founded in Milwaukee, Wisconsin.");
        return Task.FromResult<ModelManufacturer?>(manufacturer);
    }

    public Task<List<ModelProductLine>> ScrapeProductLinesAsync(CancellationToken cancellationToken = default)
    {
        // A new id is made on every call, so the product lines from two calls never share a
        // manufacturer id, and none of them link to the id of the manufacturer built above.
        var manufacturerId = Guid.NewGuid();
        return Task.FromResult(new List<ModelProductLine>
        {
            CreateProductLine(manufacturerId, "Proto", "Premium", "Premium HO scale locomotives with exceptional detail"),
            CreateProductLine(manufacturerId, "Mainline", "Mid", "Mid-range HO scale rolling stock"),
            CreateProductLine(manufacturerId, "Trainline", "Budget", "Entry-level trains for beginners"),
            CreateProductLine(manufacturerId, "SceneMaster", "Mid", "Structures, vehicles, and scenery"),
            CreateProductLine(manufacturerId, "Cornerstone", "Mid", "Structure kits for HO and N scale")
        });
    }

    /// <summary>
    /// Full product catalog scrape using WalthersScraperService.
    /// Queries the existing scraper infrastructure with catalog-oriented searches
    /// so prices, images, and specs are captured from Walthers product pages.
    /// </summary>
    public async Task<List<ManufacturerProduct>> ScrapeProductsAsync(string? productLine = null, string? scale = null, CancellationToken cancellationToken = default)
    {
        // Any exception, including cancellation, is logged and swallowed, and whatever products
        // were collected before it are returned.
        var products = new List<ManufacturerProduct>();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting Walthers product catalog scrape via WalthersScraperService...");

            // Build catalog queries based on requested product line and scale
            foreach (var query in BuildCatalogQueries(productLine, scale))
            {
                _logger.LogInformation("Searching Walthers catalog: {Query}", query);

                // Results are enumerated here and again by Count() below, so a lazy sequence would
                // be walked twice.
                var results = await _walthersService.SearchAsync(query, cancellationToken);

                foreach (var result in results)
                {
                    // The requested line and scale override whatever each result reports, so every
                    // product from a filtered run is stamped with the filter values.
                    var product = MapToManufacturerProduct(result, productLine, scale);
                    if (product != null)
                    {
                        products.Add(product);
                    }
                }

                // This count is every raw result, including ones dropped for having no name.
                _logger.LogDebug("Query '{Query}' returned {Count} results", query, results.Count());

                // Respect rate limits
                await Task.Delay(RateLimitMs, cancellationToken);
            }

            // Only reached when every query finishes; the elapsed time is not logged after a
            // failure.
            sw.Stop();
            _logger.LogInformation(
                "Walthers catalog scrape complete: {Count} products in {Elapsed}s",
                products.Count, sw.Elapsed.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during Walthers product scrape");
        }

        return products;
    }

    /// <summary>
    /// Extract a single product by its manufacturer SKU.
    /// Uses the WalthersScraperService product lookup to find the product by SKU.
    /// </summary>
    public async Task<ManufacturerProduct?> ScrapeProductDetailAsync(string sku, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Looking up Walthers product detail for SKU: {Sku}", sku);

            // Use the service's product lookup by SKU
            var result = await _walthersService.LookupBySkuAsync("Walthers", sku, cancellationToken);

            if (result == null)
            {
                _logger.LogDebug("Product {Sku} not found via WalthersScraperService", sku);
                return null;
            }

            return MapToManufacturerProduct(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scrape product detail for {Sku}", sku);
            return null;
        }
    }

    // =========================================================================
    // HELPER METHODS — Bridging ProductLookupResult to ManufacturerProduct
    // =========================================================================

    /// <summary>
    /// Builds a list of search queries tailored to the requested product line and scale.
    /// </summary>
    private List<string> BuildCatalogQueries(string? productLine, string? scale)
    {
        var queries = new List<string>();
        // With no scale given, every query targets HO.
        var effectiveScale = scale ?? "HO";

        // A named line gives one query, such as "Walthers Proto N". Otherwise there are 3 brands
        // times 3 categories plus 2 structure queries, 11 in all.
        if (!string.IsNullOrEmpty(productLine))
        {
            queries.Add($"Walthers {productLine} {effectiveScale}");
            return queries;
        }

        // Catalog-oriented queries covering the main Walthers brands and categories
        var brands = new[] { "Proto", "Mainline", "Trainline" };
        var categories = new[] { "Locomotive", "Freight Car", "Passenger Car" };

        foreach (var brand in brands)
        {
            foreach (var category in categories)
            {
                queries.Add($"Walthers {brand} {category} {effectiveScale}");
            }
        }

        // Add structure and kit searches
        queries.Add($"Walthers SceneMaster {effectiveScale}");
        queries.Add($"Walthers Cornerstone {effectiveScale}");

        return queries;
    }

    /// <summary>
    /// Maps a ProductLookupResult from the WalthersScraperService to a ManufacturerProduct entity.
    /// </summary>
    private ManufacturerProduct? MapToManufacturerProduct(
        ProductLookupResult result,
        string? requestedProductLine = null,
        string? requestedScale = null)
    {
        // Records without a name are dropped, because the SKU fallback and the title parse both
        // need one.
        if (string.IsNullOrEmpty(result.ProductName))
        {
            return null;
        }

        // Parse road name and number from the product title
        var (roadName, roadNumber, parsedType, parsedScale) = ParseProductTitle(result.ProductName);

        // Determine product type
        var productType = result.Type ?? parsedType;

        // Determine scale - use requested scale, then parsed scale, then default
        var effectiveScale = requestedScale ?? result.Scale ?? parsedScale ?? "HO";

        // Determine product line from context or inference
        var productLine = requestedProductLine ?? DetermineProductLine(result.ProductName, result.ManufacturerSku);

        // Build the ManufacturerProduct
        return new ManufacturerProduct
        {
            Sku = result.ManufacturerSku ?? GenerateSkuFromName(result.ProductName),
            Name = result.ProductName,
            ProductLine = productLine,
            ProductType = productType,
            Scale = effectiveScale,
            RoadName = roadName,
            RoadNumber = roadNumber,
            Msrp = result.StreetPriceCents.HasValue
                ? (decimal?)result.StreetPriceCents.Value / 100m
                : null,
            IsCurrentlyAvailable = true,
            ImageUrl = result.ImageUrls?.FirstOrDefault(),
            ProductUrl = result.ProductUrl,
            Description = result.Description,
            DccEquipped = result.HasDcc,
            SoundEquipped = result.HasSound
        };
    }

    /// <summary>
    /// Generate a SKU from the product name when no SKU is available.
    /// Format: first 4 words joined by hyphens, uppercased, max 30 chars
    /// </summary>
    private string GenerateSkuFromName(string productName)
    {
        // Example: "Union Pacific SD70 #1234 Locomotive" becomes "UNION-PACIFIC-SD70-#1234". Names
        // with the same first four words share a SKU, and a longer result is cut to 30 characters.
        var parts = productName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sku = string.Join("-", parts.Take(4)).ToUpperInvariant();
        return sku.Length <= 30 ? sku : sku[..30];
    }

    /// <summary>
    /// Determine the product line based on title keywords and SKU prefixes.
    /// </summary>
    private string? DetermineProductLine(string title, string? sku)
    {
        // The SKU may be null, which leaves a trailing space; that does not affect the substring
        // checks. The first match in this order wins.
        var combined = $"{title} {sku}".ToLowerInvariant();

        if (combined.Contains("proto"))
        {
            return "Proto";
        }

        if (combined.Contains("mainline"))
        {
            return "Mainline";
        }

        if (combined.Contains("trainline"))
        {
            return "Trainline";
        }

        if (combined.Contains("scenemaster"))
        {
            return "SceneMaster";
        }

        if (combined.Contains("cornerstone"))
        {
            return "Cornerstone";
        }

        // No identifiable product line from title/SKU
        return null;
    }

    /// <summary>
    /// Parse product title to extract road name, road number, type, and scale.
    /// Examples:
    /// "Union Pacific SD70 #1234" -> (Union Pacific, 1234, Locomotive, HO)
    /// "HO Scale Union Pacific SD70 #1234" -> (Union Pacific, 1234, Locomotive, HO)
    /// "BNSF 40' Boxcar #12345" -> (BNSF, 12345, FreightCar, HO)
    /// </summary>
    private (string? roadName, string? roadNumber, string? type, string? scale) ParseProductTitle(string title)
    {
        // The order of the checks matters: scale defaults to HO unless N, O or Z is marked, and
        // for type the first matching keyword wins.
        string? roadName = null;
        string? roadNumber = null;
        string? type = null;
        string? scale = null;

        // Try to extract scale from title markers
        if (title.Contains("N Scale", StringComparison.OrdinalIgnoreCase))
        {
            scale = "N";
        }
        else if (Regex.IsMatch(title, @"\bO Scale", RegexOptions.IgnoreCase))
        {
            scale = "O";
        }
        else if (title.Contains("Z Scale", StringComparison.OrdinalIgnoreCase))
        {
            scale = "Z";
        }
        else
        {
            scale = "HO";
        }

        // Categorize product type from title keywords
        if (title.Contains("Locomotive", StringComparison.OrdinalIgnoreCase) ||
            System.Text.RegularExpressions.Regex.IsMatch(title, @"\b(SD|GP|ES44|AC44|GE|EMD)\d", RegexOptions.IgnoreCase))
        {
            type = "Locomotive";
        }
        else if (title.Contains("Boxcar", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("Box Car", StringComparison.OrdinalIgnoreCase))
        {
            type = "FreightCar";
        }
        else if (title.Contains("Hopper", StringComparison.OrdinalIgnoreCase))
        {
            type = "FreightCar";
        }
        else if (title.Contains("Tank", StringComparison.OrdinalIgnoreCase))
        {
            type = "FreightCar";
        }
        else if (title.Contains("Gondola", StringComparison.OrdinalIgnoreCase))
        {
            type = "FreightCar";
        }
        else if (title.Contains("Flat", StringComparison.OrdinalIgnoreCase))
        {
            type = "FreightCar";
        }
        else if (title.Contains("Caboose", StringComparison.OrdinalIgnoreCase))
        {
            type = "FreightCar";
        }
        else if (title.Contains("Reefer", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("Refrigerator", StringComparison.OrdinalIgnoreCase))
        {
            type = "FreightCar";
        }
        else if (title.Contains("Passenger", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("Coach", StringComparison.OrdinalIgnoreCase))
        {
            type = "PassengerCar";
        }
        else if (title.Contains("Structure", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("Building", StringComparison.OrdinalIgnoreCase))
        {
            type = "Structure";
        }

        // Extract common road names
        var roadPrefixes = new[]
        {
            "UP", "BNSF", "CSX", "NS", "CN", "CP", "ATSF", "SP", "BN",
            "Amtrak", "Union Pacific", "Norfolk Southern", "Santa Fe", "Southern Pacific"
        };

        // This is a whole-word search, and the first entry found wins. Short codes come before full
        // names.
        foreach (var prefix in roadPrefixes)
        {
            if (Regex.IsMatch(title, $@"\b{Regex.Escape(prefix)}\b", RegexOptions.IgnoreCase))
            {
                roadName = prefix;
                break;
            }
        }

        // Extract road number (#1234)
        var numberMatch = System.Text.RegularExpressions.Regex.Match(title, @"#(\d+)");
        if (numberMatch.Success)
        {
            roadNumber = numberMatch.Groups[1].Value;
        }

        return (roadName, roadNumber, type, scale);
    }

    /// <summary>
    /// Create a product line entity with standard configuration
    /// </summary>
    private ModelProductLine CreateProductLine(Guid manufacturerId, string name, string tier, string description)
    {
        var productLine = ModelProductLine.Create(manufacturerId, name, tier);
        productLine.SetDescription(description);
        return productLine;
    }
}
