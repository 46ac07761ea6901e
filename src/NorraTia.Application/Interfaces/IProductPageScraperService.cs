using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for scraping product information from manufacturer retail pages
/// </summary>
public interface IProductPageScraperService
{
    /// <summary>
    /// Scrapes product information from a URL
    /// </summary>
    /// <param name="url">URL of the product page</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result containing scraped product info</returns>
    Task<Result<ScrapedProductInfo>> ScrapeProductAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a URL is from a supported manufacturer retail site
    /// </summary>
    /// <param name="url">URL to check</param>
    /// <returns>True if URL is from a supported site</returns>
    bool IsSupportedSite(string url);

    /// <summary>
    /// Gets list of supported manufacturer sites
    /// </summary>
    IReadOnlyList<SupportedSiteInfo> GetSupportedSites();
}
