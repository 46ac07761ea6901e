using NorraTia.Domain.Entities.Model;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Interface for manufacturer website scrapers.
/// Implement this interface for each major model railroad manufacturer.
/// 
/// COMPLIANCE NOTE: Implementations must respect robots.txt and rate limits.
/// Use official APIs (e.g., MTH developer ecosystem) where available.
/// </summary>
public interface IManufacturerScraper
{
    /// <summary>The canonical name of this manufacturer</summary>
    string ManufacturerName { get; }

    /// <summary>Base URL of the manufacturer's website</summary>
    string ManufacturerWebsite { get; }

    /// <summary>Scale(s) this scraper is configured to handle</summary>
    string[] SupportedScales { get; }

    /// <summary>
    /// Checks robots.txt and returns whether scraping is allowed.
    /// </summary>
    Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the health status of this scraper.
    /// </summary>
    Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Scrapes manufacturer metadata (company info, official data sources).
    /// </summary>
    Task<ModelManufacturer?> ScrapeManufacturerInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Scrapes all product lines from the manufacturer's website.
    /// </summary>
    Task<List<ModelProductLine>> ScrapeProductLinesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Scrapes products for a specific product line (or all product lines if null).
    /// </summary>
    /// <param name="productLine">Specific product line to scrape, or null for all</param>
    /// <param name="scale">Optional scale filter</param>
    Task<List<ManufacturerProduct>> ScrapeProductsAsync(
        string? productLine = null,
        string? scale = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scrapes detailed product information for a specific SKU.
    /// </summary>
    Task<ManufacturerProduct?> ScrapeProductDetailAsync(string sku, CancellationToken cancellationToken = default);
}
