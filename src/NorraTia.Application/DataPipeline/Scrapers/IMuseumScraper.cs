using NorraTia.Domain.Entities;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Interface for museum catalog scrapers.
/// Implement this interface for each target museum (B&amp;O, Train Museum DC, etc.).
/// 
/// COMPLIANCE NOTE: Museum data belongs to the museums. This scraper is for
/// OUR OWN DATABASE building only, with explicit intent to negotiate data 
/// sharing agreements moving forward. Always respect robots.txt.
/// </summary>
public interface IMuseumScraper
{
    /// <summary>The name of the target museum</summary>
    string MuseumName { get; }

    /// <summary>City/state where the museum is located</summary>
    string MuseumLocation { get; }

    /// <summary>Country where the museum is located</summary>
    string MuseumCountry { get; }

    /// <summary>Base URL of the museum's website</summary>
    string MuseumWebsite { get; }

    /// <summary>
    /// Checks robots.txt and returns whether scraping is allowed.
    /// </summary>
    Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Scrapes all equipment listings from the museum website.
    /// </summary>
    Task<List<PrototypeEquipment>> ScrapeAllEquipmentAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the health status of this scraper.
    /// </summary>
    Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default);
}
