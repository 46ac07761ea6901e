/*
 * Result of one scraper health check: museum, whether its roster source answered, how long it
 * took, and any error text.
 */
namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Health status for a museum scraper
/// </summary>
public class ScraperHealthStatus
{
    public string MuseumName { get; set; } = string.Empty;
    public bool IsHealthy { get; set; }
    public long ResponseTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? LastSuccessfulScrape { get; set; }
    public int? EquipmentCount { get; set; }
}
