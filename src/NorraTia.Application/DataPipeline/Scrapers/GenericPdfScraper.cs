/*
 * Scrapes one museum's equipment roster from a PDF described by the MuseumMetadata given at
 * construction. PdfRosterParser downloads the PDF and extracts its text, AiPdfRosterParser turns
 * that text into entries, and each entry is mapped to a PrototypeEquipment. Errors are logged
 * rather than thrown, and the caller gets whatever list has been built, which is empty when the
 * download, parse or AI step fails. The health check reads only the response headers of the roster
 * URL, and detail scraping returns null.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Utilities;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Generic scraper for museums with PDF rosters.
/// This scraper works for any museum described by the supplied metadata.
/// </summary>
public class GenericPdfScraper : IMuseumScraper
{
    private readonly ILogger<GenericPdfScraper> _logger;
    private readonly HttpClient _httpClient;
    private readonly PdfRosterParser _pdfParser;
    private readonly AiPdfRosterParser _aiParser;
    /// <summary>
    /// Source of the name, location, country, website, roster URL and scraping permission; every
    /// public member reads from this one instance.
    /// </summary>
    private readonly MuseumMetadata _museum;

    public string MuseumName => _museum.Name;
    public string MuseumLocation => _museum.Location;
    public string MuseumCountry => _museum.Country;
    public string MuseumWebsite => _museum.Website;

    public GenericPdfScraper(
        ILogger<GenericPdfScraper> logger,
        IHttpClientFactory httpClientFactory,
        PdfRosterParser pdfParser,
        AiPdfRosterParser aiParser,
        MuseumMetadata museum)
    {
        _logger = logger;
        // The header is added once to this client's defaults, so every request this scraper makes
        // sends it.
        _httpClient = httpClientFactory.CreateClient();
        _httpClient.DefaultRequestHeaders.Add("User-Agent", 
            "NorraTia/1.0 Museum Scraper (+https://scraper-info.example)");
        _pdfParser = pdfParser;
        _aiParser = aiParser;
        _museum = museum;
    }

    public async Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // Started before the URL check, so even the missing-URL result reports an elapsed time,
        // close to zero.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            if (string.IsNullOrEmpty(_museum.RosterUrl))
            {
                return new ScraperHealthStatus
                {
                    IsHealthy = false,
                    MuseumName = MuseumName,
                    ErrorMessage = "No roster URL configured",
                    ResponseTimeMs = stopwatch.ElapsedMilliseconds
                };
            }

            // Just verify the URL is accessible
            var response = await _httpClient.GetAsync(_museum.RosterUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // ResponseHeadersRead lets the call finish once headers arrive, so the PDF body is not
            // read; a non-success status throws and lands in the catch as an unhealthy result.
            response.EnsureSuccessStatusCode();
            stopwatch.Stop();

            return new ScraperHealthStatus
            {
                IsHealthy = true,
                MuseumName = MuseumName,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Every failure, including network errors and bad status codes, becomes an unhealthy
            // status whose message carries the exception text.
            _logger.LogError(ex, "Health check failed for {Museum}", MuseumName);
            return new ScraperHealthStatus
            {
                IsHealthy = false,
                MuseumName = MuseumName,
                ErrorMessage = "Failed to access PDF roster: " + ex.Message,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Answers from the metadata flag alone; no request is made.
    /// </summary>
    public async Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default)
    {
        // Check if scraping is allowed for this museum
        return _museum.AllowsScraping;
    }

    public async Task<List<PrototypeEquipment>> ScrapeAllEquipmentAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting {Museum} roster scrape from PDF", MuseumName);
        var equipment = new List<PrototypeEquipment>();

        try
        {
            if (string.IsNullOrEmpty(_museum.RosterUrl))
            {
                _logger.LogError("No roster URL configured for {Museum}", MuseumName);
                return equipment;
            }

            // Step 1: Download and parse PDF
            var pdfResult = await _pdfParser.ParseRosterFromUrlAsync(_museum.RosterUrl, cancellationToken);

            // A failed download or parse ends the scrape with an empty list, not an exception.
            if (!pdfResult.IsSuccess)
            {
                _logger.LogError("Failed to parse PDF roster: {Error}", pdfResult.ErrorMessage);
                return equipment;
            }

            _logger.LogInformation("Successfully parsed {PageCount} pages from PDF", pdfResult.PageCount);

            // Step 2: Use AI to extract structured data from raw text
            _logger.LogInformation("Using AI to parse {Museum} roster", MuseumName);
            // All extracted page text goes to the AI parser in one call, with the museum name.
            var aiEntries = await _aiParser.ParseRosterWithAiAsync(pdfResult.ExtractedText, MuseumName, cancellationToken);

            _logger.LogInformation("AI extracted {Count} entries from {Museum}", aiEntries.Count, MuseumName);

            // Step 3: Map AI-extracted data to PrototypeEquipment model
            foreach (var entry in aiEntries)
            {
                // Each entry has its own try, so a bad entry is logged and skipped while the
                // others are kept.
                try
                {
                    var proto = MapToPrototypeEquipment(entry);
                    equipment.Add(proto);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to map entry: {Railroad} {Number}", entry.Railroad, entry.Number);
                }
            }

            _logger.LogInformation("Successfully scraped {Count} equipment from {Museum}", equipment.Count, MuseumName);
        }
        catch (Exception ex)
        {
            // Failures in the download, parse or AI steps end up here, and the list is returned as
            // it stands.
            _logger.LogError(ex, "Failed to scrape {Museum} roster", MuseumName);
        }

        return equipment;
    }

    public Task<PrototypeEquipment?> ScrapeEquipmentDetailAsync(string equipmentUrl, CancellationToken cancellationToken = default)
    {
        // Generic scraper doesn't support individual equipment pages
        _logger.LogInformation("{Museum} uses PDF roster only, no individual detail pages", MuseumName);
        // Returns a completed task with null for any URL.
        return Task.FromResult<PrototypeEquipment?>(null);
    }

    private PrototypeEquipment MapToPrototypeEquipment(AiRosterEntry entry)
    {
        // Every entry uses the AAR system; the category comes from DetermineEquipmentType and may
        // be null. The raw Type is still stored as the detail type and in the specifications JSON,
        // beside Name and Notes. Notes also become the history when not empty.
        var proto = PrototypeEquipment.Create(
            IdentificationSystem.Aar,
            DetermineEquipmentType(entry.Type));

        // Set AAR identification if we have railroad + number
        if (!string.IsNullOrEmpty(entry.Railroad) && !string.IsNullOrEmpty(entry.Number))
        {
            // Both railroad and number are needed; with only one, no AAR identification is set.
            proto.SetAarIdentification(entry.Railroad, entry.Number);
        }

        // Set equipment details
        proto.SetEquipmentDetails(
            entry.Builder,
            entry.Type,
            ParseYear(entry.Year),
            specificationsJson: JsonSerializer.Serialize(new
            {
                entry.Name,
                entry.Notes,
                entry.Type
            }));

        // Set museum metadata
        proto.SetMuseumInformation(
            museumSource: MuseumName,
            museumLocation: MuseumLocation,
            museumCountry: MuseumCountry,
            currentStatus: "Preserved",
            rosterUrl: _museum.RosterUrl,
            photoAlbumUrl: null,
            history: string.IsNullOrEmpty(entry.Notes) ? null : entry.Notes);

        return proto;
    }

    /// <summary>
    /// Rules are tried in order and the first match wins. For example, "2-8-0 Consolidation"
    /// matches the wheel-arrangement pattern and gives "Locomotive", and "Diesel engine" gives
    /// "Diesel Locomotive". "Flatcar" gives "Freight Car". Text that matches no rule comes back
    /// unchanged, with its original casing.
    /// </summary>
    private string? DetermineEquipmentType(string? type)
    {
        if (string.IsNullOrEmpty(type))
            return null;

        // Keyword checks use the lower-cased copy; the digit pattern runs on the original text,
        // where case does not matter.
        var lowerType = type.ToLowerInvariant();

        // Check for locomotives
        if (lowerType.Contains("locomotive") || lowerType.Contains("engine") ||
            Regex.IsMatch(type, @"\d-\d-\d"))
        {
            // Steam is tested before diesel and electric, so a type naming both steam and diesel
            // is classed as steam.
            if (lowerType.Contains("steam"))
                return "Steam Locomotive";
            if (lowerType.Contains("diesel"))
                return "Diesel Locomotive";
            if (lowerType.Contains("electric"))
                return "Electric Locomotive";
            return "Locomotive";
        }

        // Check for passenger cars
        if (lowerType.Contains("coach") || lowerType.Contains("passenger"))
            return "Passenger Car";

        // Check for freight cars
        if (lowerType.Contains("freight") || lowerType.Contains("box") ||
            lowerType.Contains("gondola") || lowerType.Contains("hopper") ||
            lowerType.Contains("flat"))
            return "Freight Car";

        // Check for cabooses
        if (lowerType.Contains("caboose"))
            return "Caboose";

        // Default: use the original type string
        return type;
    }

    private int? ParseYear(string? year)
    {
        if (string.IsNullOrEmpty(year))
            return null;

        // Only whole numbers from 1800 to 2025 inclusive are kept. "1923" gives 1923, while
        // "1750", "c. 1923" or "1923-24" give null.
        if (int.TryParse(year, out var y) && y >= 1800 && y <= 2025)
            return y;

        return null;
    }
}
