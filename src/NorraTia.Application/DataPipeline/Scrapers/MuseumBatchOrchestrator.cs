/*
 * Turns museum records into MuseumMetadata, keeping only those marked as allowing scraping, then
 * scrapes that list in a batch. Each museum is scraped by a scraper built by MuseumScraperFactory,
 * and a semaphore caps how many run at once. An optional callback receives each museum's result as
 * it finishes, one call at a time, and the totals are gathered into a BatchScrapeResult.
 * MuseumCsvRecord is the row shape for the CSV loader.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using System.Globalization;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Orchestrates batch scraping across multiple museums
/// Tracks metrics for each museum and creates a consolidated report
/// </summary>
public class MuseumBatchScraper
{
    private readonly ILogger<MuseumBatchScraper> _logger;
    /// <summary>
    /// Builds a scraper for each museum; a null from it is recorded as a failed museum rather than
    /// an exception.
    /// </summary>
    private readonly MuseumScraperFactory _factory;

    public MuseumBatchScraper(
        ILogger<MuseumBatchScraper> logger,
        MuseumScraperFactory factory)
    {
        _logger = logger;
        _factory = factory;
    }

    /// <summary>
    /// Load museums from database audit records.
    /// Filters for scraping-allowed, active museums only.
    /// </summary>
    public List<MuseumMetadata> LoadMuseumsFromAuditRecords(IEnumerable<Domain.Entities.MuseumScrapingAudit> auditRecords)
    {
        _logger.LogInformation("Loading museums from database audit records");
        var museums = new List<MuseumMetadata>();

        foreach (var audit in auditRecords)
        {
            try
            {
                // Only include museums with scraping allowed and active status
                if (!audit.ScrapingAllowed || !audit.IsActive)
                    continue;

                museums.Add(new MuseumMetadata
                {
                    Name = audit.MuseumName,
                    Location = "", // Not in audit record
                    Country = audit.Country,
                    Website = audit.BaseUrl,
                    RosterUrl = string.IsNullOrWhiteSpace(audit.RosterUrl) ? null : audit.RosterUrl,
                    AllowsScraping = true,
                    Notes = audit.Notes
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to parse museum audit record: {Name}", audit.MuseumName);
            }
        }

        _logger.LogInformation("Loaded {Count} scrapable museums from database", museums.Count);
        return museums;
    }

    /// <summary>
    /// Load HIGH priority, scraping-allowed museums from a CSV file.
    /// Use LoadMuseumsFromAuditRecords() for scraping from the database.
    /// </summary>
    [Obsolete("Use LoadMuseumsFromAuditRecords instead. This method is kept for CSV data migration.")]
    public List<MuseumMetadata> LoadMuseumsFromCsv(string csvPath)
    {
        _logger.LogInformation("Loading museums from {Path}", csvPath);
        var museums = new List<MuseumMetadata>();

        // With MissingFieldFound and BadDataFound set to null, CsvHelper does not throw on short
        // rows or malformed fields, so they are read with whatever values it can fill.
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null
        };

        // GetRecords reads rows lazily from this reader, so both must stay open until the loop
        // ends; the using declarations dispose them when the method returns.
        using var reader = new StreamReader(csvPath);
        using var csv = new CsvReader(reader, config);

        foreach (var record in csv.GetRecords<MuseumCsvRecord>())
        {
            try
            {
                // The comparison is exact and case-sensitive, so a row with "High" or "yes" is
                // dropped.
                if (record.Priority != "HIGH" || record.Scraping_Allowed != "YES")
                    continue;

                museums.Add(new MuseumMetadata
                {
                    Name = record.Museum_Name,
                    Location = "",
                    Country = record.Country,
                    Website = record.Base_URL,
                    RosterUrl = string.IsNullOrWhiteSpace(record.Roster_URL) ? null : record.Roster_URL,
                    AllowsScraping = true,
                    Notes = record.Notes
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to parse museum: {Name}", record.Museum_Name);
            }
        }

        _logger.LogInformation("Loaded {Count} HIGH priority museums from CSV", museums.Count);
        return museums;
    }

    /// <summary>
    /// Scrape all museums with progress tracking
    /// </summary>
    public async Task<BatchScrapeResult> ScrapeMuseumsAsync(
        List<MuseumMetadata> museums,
        int maxConcurrent = 3,
        Func<MuseumScrapeResult, CancellationToken, Task>? onMuseumScraped = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Starting batch scrape of {Count} museums (max {Concurrent} concurrent)",
            museums.Count,
            maxConcurrent);

        var result = new BatchScrapeResult
        {
            StartTime = DateTime.UtcNow,
            TotalMuseums = museums.Count
        };

        // Create semaphore to limit concurrent operations
        var semaphore = new SemaphoreSlim(maxConcurrent);
        // Scrapes run in parallel, but this lock makes callbacks run one at a time, so a callback
        // writing shared state is never entered twice at once.
        var callbackLock = new SemaphoreSlim(1, 1);

        var tasks = museums.Select(async museum =>
        {
            // If cancellation is requested while waiting, WaitAsync throws, and the exception
            // reaches the caller through Task.WhenAll instead of becoming a failed result.
            await semaphore.WaitAsync(cancellationToken);
            MuseumScrapeResult museumResult;
            try
            {
                museumResult = await ScrapeMuseumAsync(museum, cancellationToken);
            }
            finally
            {
                // The slot is released before the callback runs, so a slow callback does not keep
                // another museum from starting; with maxConcurrent 3 and ten museums, three scrape
                // while seven wait.
                semaphore.Release();
            }

            if (onMuseumScraped is not null)
            {
                await callbackLock.WaitAsync(cancellationToken);
                try
                {
                    await onMuseumScraped(museumResult, cancellationToken);
                }
                catch (Exception callbackEx)
                {
                    // A throwing callback is logged and swallowed, so one bad callback does not
                    // fail the batch or lose the scrape result.
                    _logger.LogWarning(callbackEx,
                        "Per-museum callback failed for {Museum}; continuing with remaining museums.",
                        museumResult.MuseumName);
                }
                finally
                {
                    callbackLock.Release();
                }
            }

            return museumResult;
        });

        // WhenAll returns results in the order of the museums list, whatever order the scrapes
        // finish in.
        var results = await Task.WhenAll(tasks);
        result.MuseumResults = results.ToList();
        // Every result is either a success or a failure, so SuccessCount plus FailureCount equals
        // TotalMuseums.
        result.SuccessCount = results.Count(r => r.Success);
        result.FailureCount = results.Count(r => !r.Success);
        result.TotalEquipment = results.Sum(r => r.EquipmentCount);
        result.EndTime = DateTime.UtcNow;

        _logger.LogInformation(
            "Batch scrape complete: {Success}/{Total} museums succeeded, {Equipment} total equipment, {Duration}s",
            result.SuccessCount,
            result.TotalMuseums,
            result.TotalEquipment,
            result.DurationSeconds);

        return result;
    }

    /// <summary>
    /// Scrape a single museum using appropriate strategy
    /// </summary>
    private async Task<MuseumScrapeResult> ScrapeMuseumAsync(
        MuseumMetadata museum,
        CancellationToken cancellationToken)
    {
        var result = new MuseumScrapeResult
        {
            MuseumName = museum.Name,
            Country = museum.Country,
            StartTime = DateTime.UtcNow
        };

        try
        {
            _logger.LogInformation("Creating scraper for {Museum}", museum.Name);
            
            // Creation is awaited per museum, so any checks the factory makes happen inside this
            // museum's concurrency slot.
            var scraper = await _factory.CreateScraperAsync(museum, cancellationToken);
            
            if (scraper == null)
            {
                result.Success = false;
                result.ErrorMessage = "Factory could not create scraper (unknown format or disallowed)";
                result.EndTime = DateTime.UtcNow;
                return result;
            }

            _logger.LogInformation("Scraping {Museum}...", museum.Name);
            var npe = await scraper.ScrapeAllEquipmentAsync(cancellationToken);

            // Success means only that no exception escaped ScrapeAllEquipmentAsync; a scraper that
            // returns an empty list counts as a success with EquipmentCount 0.
            result.Success = true;
            result.EquipmentCount = npe.Count;
            result.Equipment = npe;
            result.EndTime = DateTime.UtcNow;

            _logger.LogInformation(
                "✅ {Museum}: {Count} pieces in {Duration}s",
                museum.Name,
                npe.Count,
                result.DurationSeconds);
        }
        catch (Exception ex)
        {
            // This also catches OperationCanceledException, so cancellation during a scrape is
            // recorded as a failure carrying its message rather than ending the batch.
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.EndTime = DateTime.UtcNow;

            _logger.LogError(ex, "❌ Failed to scrape {Museum}", museum.Name);
        }

        return result;
    }
}

/// <summary>
/// CSV record mapping for museum_scraping_audit.csv
/// </summary>
public class MuseumCsvRecord
{
    /// <summary>
    /// CsvHelper matches columns to these properties by name, so the underscored names have to
    /// match the CSV header text exactly.
    /// </summary>
    public string Priority { get; set; } = string.Empty;
    public string Scraping_Allowed { get; set; } = string.Empty;
    public string Museum_Name { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Website_Status { get; set; } = string.Empty;
    public string Robots_Status { get; set; } = string.Empty;
    public string Base_URL { get; set; } = string.Empty;
    public string Roster_URL { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Batch scraping results with metrics
/// </summary>
public class BatchScrapeResult
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int TotalMuseums { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public int TotalEquipment { get; set; }
    /// <summary>
    /// Worked from the two timestamps, e.g. a start of 10:00:00 and an end of 10:02:30 give 150;
    /// until EndTime is set it is still DateTime.MinValue and the value is negative.
    /// </summary>
    public double DurationSeconds => (EndTime - StartTime).TotalSeconds;
    public List<MuseumScrapeResult> MuseumResults { get; set; } = new();
}
