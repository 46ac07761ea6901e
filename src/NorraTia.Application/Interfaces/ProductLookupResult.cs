/*
 * Result shapes for product data: a lookup record holding codes, descriptive fields, prices and
 * dimensions, a record of one scraped dealer or catalog page, and a description of a site that can
 * be scraped. All properties have public setters; fields that are always present default to empty
 * strings rather than null, and timestamps default to the UTC time at construction.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result from a third-party product database lookup (UPCItemDB).
/// </summary>
public class ProductLookupResult
{
    public string? Upc { get; set; }
    public string? Ean { get; set; }
    public string? Gtin { get; set; }
    public string? ManufacturerSku { get; set; }
    public string? Asin { get; set; }
    public string? Manufacturer { get; set; }
    public string? Brand { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// Starts as an empty list so callers can add URLs without a null check.
    /// </summary>
    public List<string> ImageUrls { get; set; } = new();
    public string? Scale { get; set; }
    public string? Type { get; set; }
    public string? RoadName { get; set; }
    public string? RoadNumber { get; set; }
    public string? Era { get; set; }
    public bool? HasDcc { get; set; }
    public bool? HasSound { get; set; }
    /// <summary>
    /// Prices are kept as whole cents, with the currency named separately in MsrpCurrency.
    /// </summary>
    public int? MsrpCents { get; set; }
    public string? MsrpCurrency { get; set; }
    public int? StreetPriceCents { get; set; }
    public DateTime? PriceAsOf { get; set; }
    public string? ProductUrl { get; set; }
    public decimal? LengthInches { get; set; }
    public decimal? WeightOunces { get; set; }
    public string? MinimumRadius { get; set; }
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1.0 unless set.
    /// </summary>
    public decimal Confidence { get; set; } = 1.0m;
    public string? RawResponse { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public DateTime LookupAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Divides cents by 100 as a decimal, so 1999 cents gives 19.99, and a missing price stays
    /// null; the street price follows the same rule.
    /// </summary>
    public decimal? MsrpUsd => MsrpCents.HasValue ? MsrpCents.Value / 100m : null;
    public decimal? StreetPriceUsd => StreetPriceCents.HasValue ? StreetPriceCents.Value / 100m : null;
}

/// <summary>
/// Result from Firecrawl scraping a dealer/catalog URL.
/// </summary>
public class ScrapedProductInfo
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Sku { get; set; }
    public string? Scale { get; set; }
    public string? RoadName { get; set; }
    public decimal? Price { get; set; }
    public string? ImageUrl { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    public string SourceSite { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a scrape that never sets it reports the item as in stock.
    /// </summary>
    public bool InStock { get; set; } = true;
    public string? Condition { get; set; }
    public DateTime ScrapedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Metadata about a configured dealer/catalog scrape site.
/// </summary>
public class SupportedSiteInfo
{
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public SiteCategory Category { get; set; }
    public bool HasStructuredData { get; set; }
}
