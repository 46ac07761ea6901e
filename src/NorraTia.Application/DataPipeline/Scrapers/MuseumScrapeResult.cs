/*
 * Holds the outcome of one museum scrape: the museum's identity, a success flag, the scraped
 * equipment or an error message, and start and end times that give the duration.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Result of museum scraping operation
/// </summary>
public class MuseumScrapeResult
{
    public string MuseumName { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public bool Success { get; set; }
    /// <summary>
    /// Set independently of Equipment, so it is not recomputed from Equipment.Count.
    /// </summary>
    public int EquipmentCount { get; set; }
    public List<PrototypeEquipment> Equipment { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Computed on each read, e.g. a start of 10:00:00 and an end of 10:01:30 give 90.
    /// </summary>
    public double DurationSeconds => (EndTime - StartTime).TotalSeconds;
}
