/*
 * Downloads the museum's public roster PDF, turns its text into roster entries and maps each entry
 * onto a PrototypeEquipment entity. ScrapeAllEquipmentAsync drives the flow: the PDF parser
 * fetches the file and extracts its text, the AI parser is tried when one was injected, and
 * line-by-line regex parsing runs instead when there is no AI parser or the AI call throws. Each
 * entry then passes through MapRosterEntryToEquipment, which normalizes the railroad, type,
 * builder and year. Failures are logged and swallowed, so callers get a possibly empty list rather
 * than an exception, and ScrapeEquipmentDetailAsync always returns null.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Utilities;
using NorraTia.Domain.Entities;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraTia.Application.DataPipeline.Scrapers;
#pragma warning disable IDE0130

/// <summary>
/// Scraper for California State Railroad Museum (CSRM)
/// Fetches the Public Roster PDF from https://www.californiarailroad.museum
/// Uses PdfRosterParser for text extraction and AI or regex parsing for the entries
/// </summary>
public class CsrmRosterScraper : IMuseumScraper
{
    private readonly ILogger<CsrmRosterScraper> _logger;
    private readonly HttpClient _httpClient;
    private readonly PdfRosterParser _pdfParser;
    /// <summary>
    /// May be null; in that case regex parsing is used even though _useAiParsing is true.
    /// </summary>
    private readonly AiPdfRosterParser? _aiParser;
    private const int RateLimitMs = 2000; // 2 seconds between requests
    /// <summary>
    /// Readonly and set to true here, so the parsing path depends only on whether an AI parser was
    /// injected.
    /// </summary>
    private readonly bool _useAiParsing = true; // Use AI for better parsing of multi-column layout
    /// <summary>
    /// Starting at MinValue makes the first RateLimitAsync call see a huge gap, so it does not
    /// wait.
    /// </summary>
    private DateTime _lastRequestTime = DateTime.MinValue;

    public string MuseumName => "California State Railroad Museum";
    public string MuseumLocation => "Sacramento, California";
    public string MuseumCountry => "USA";
    public string MuseumWebsite => "https://www.californiarailroad.museum";
    public string RosterUrl => "https://www.californiarailroad.museum/assets/downloads/pdf/CSRM-Public-Roster-December-11-2023.pdf";

    public CsrmRosterScraper(
        ILogger<CsrmRosterScraper> logger,
        IHttpClientFactory httpClientFactory,
        PdfRosterParser pdfParser,
        AiPdfRosterParser? aiParser = null)
    {
        _logger = logger;
        _httpClient = httpClientFactory.CreateClient();
        // Added to this client's default headers, so the health check and robots.txt requests made
        // through it carry this User-Agent.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 Museum Scraper (+https://norratia.example)");
        _pdfParser = pdfParser;
        _aiParser = aiParser;
        
        // Uses the same condition as ScrapeAllEquipmentAsync, so this log line reports the path
        // that method will take.
        if (_useAiParsing && _aiParser != null)
        {
            _logger.LogInformation("CSRM scraper using AI-powered parsing (Grok/GPT-4o)");
        }
        else
        {
            _logger.LogInformation("CSRM scraper using regex parsing");
        }
    }

    /// <summary>
    /// Check if the roster PDF is accessible
    /// </summary>
    public async Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // ResponseHeadersRead completes once headers arrive, so the timing covers reaching the
            // PDF without downloading its body.
            var response = await _httpClient.GetAsync(RosterUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-2xx status throws here, and the catch below turns it into an unhealthy status
            // that carries the exception message.
            response.EnsureSuccessStatusCode();
            sw.Stop();

            return new ScraperHealthStatus
            {
                IsHealthy = true,
                MuseumName = MuseumName,
                ResponseTimeMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Elapsed time is still reported on failure and covers the time until the error, such
            // as a timeout.
            sw.Stop();
            _logger.LogError(ex, "Health check failed for CSRM");
            return new ScraperHealthStatus
            {
                IsHealthy = false,
                MuseumName = MuseumName,
                ErrorMessage = $"Failed to access PDF roster: {ex.Message}",
                ResponseTimeMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Check robots.txt compliance
    /// </summary>
    public async Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Check the museum site's robots.txt
            var robotsUrl = $"{MuseumWebsite}/robots.txt";
            var response = await _httpClient.GetAsync(robotsUrl, cancellationToken);
            
            // Any non-success status, such as 404 or 500, is treated as permission to scrape.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("No robots.txt found, scraping allowed by default");
                return true;
            }

            var robotsTxt = await response.Content.ReadAsStringAsync(cancellationToken);
            
            // Look for disallow rules that might block PDF access
            if (robotsTxt.Contains("Disallow: /assets/", StringComparison.OrdinalIgnoreCase) ||
                robotsTxt.Contains("Disallow: /assets/downloads/", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("robots.txt disallows access to /assets/downloads/");
                return false;
            }

            _logger.LogInformation("robots.txt allows PDF download");
            return true;
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and cancellation all end here and count as permission.
            _logger.LogWarning(ex, "Failed to check robots.txt, assuming allowed");
            return true;
        }
    }

    /// <summary>
    /// Scrape all equipment from the roster
    /// </summary>
    public async Task<List<PrototypeEquipment>> ScrapeAllEquipmentAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting CSRM roster scrape from PDF");
        var equipment = new List<PrototypeEquipment>();

        try
        {
            // Parse roster PDF
            var pdfResult = await _pdfParser.ParseRosterFromUrlAsync(RosterUrl, cancellationToken);
            
            // A failed parse result returns the empty list without throwing.
            if (!pdfResult.IsSuccess)
            {
                _logger.LogError("Failed to parse PDF roster: {Error}", pdfResult.ErrorMessage);
                return equipment;
            }

            _logger.LogInformation("Successfully parsed {PageCount} pages from PDF", pdfResult.PageCount);

            // Parse the roster text to extract equipment entries
            // Use AI parser if enabled and available (better for multi-column layout)
            List<RosterEntry> rosterEntries;
            if (_useAiParsing && _aiParser != null)
            {
                try
                {
                    _logger.LogInformation("Using AI to parse roster (handles multi-column layout)");
                    var aiEntries = await _aiParser.ParseRosterWithAiAsync(pdfResult.ExtractedText, MuseumName, cancellationToken);
                    // Converts the AI results into the same RosterEntry shape the regex parser
                    // produces, carrying Year into Date, so the mapping loop treats both paths
                    // alike.
                    rosterEntries = aiEntries.Select(ai => new RosterEntry
                    {
                        Railroad = ai.Railroad,
                        Number = ai.Number,
                        Name = ai.Name,
                        Type = ai.Type,
                        Builder = ai.Builder,
                        Date = ai.Year,
                        Notes = ai.Notes
                    }).ToList();
                    _logger.LogInformation("AI parsing successful: {Count} entries", rosterEntries.Count);
                }
                catch (Exception ex)
                {
                    // Any exception from the AI call triggers a fallback to regex parsing over the
                    // same extracted text.
                    _logger.LogWarning(ex, "AI parsing failed, falling back to regex parsing");
                    rosterEntries = ParseCsrmRosterText(pdfResult.ExtractedText);
                }
            }
            else
            {
                _logger.LogInformation("Using regex parsing (may miss entries in multi-column PDFs)");
                rosterEntries = ParseCsrmRosterText(pdfResult.ExtractedText);
            }
            
            _logger.LogInformation("Found {Count} equipment entries in roster", rosterEntries.Count);

            // Map to PrototypeEquipment entities
            foreach (var entry in rosterEntries)
            {
                // Each entry has its own try, so one entry that cannot be mapped is logged and
                // skipped without losing the rest.
                try
                {
                    var prototypeEquipment = MapRosterEntryToEquipment(entry);
                    equipment.Add(prototypeEquipment);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to map roster entry: {Railroad} {Number}", entry.Railroad, entry.Number);
                }
            }

            _logger.LogInformation("Successfully scraped {Count} equipment from CSRM", equipment.Count);
        }
        catch (Exception ex)
        {
            // Errors from fetching or parsing happen before any entity is added, so the list
            // returned after them is empty.
            _logger.LogError(ex, "Failed to scrape CSRM roster");
        }

        return equipment;
    }

    /// <summary>
    /// CSRM roster is PDF-based, no individual detail pages available
    /// </summary>
    public Task<PrototypeEquipment?> ScrapeEquipmentDetailAsync(string equipmentUrl, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("CSRM scraper does not support individual equipment detail pages (PDF roster only)");
        // Returns an already completed task, since no request is made.
        return Task.FromResult<PrototypeEquipment?>(null);
    }

    /// <summary>
    /// Splits on '\n' with TrimEntries, which also strips a trailing '\r' from CRLF text. Title
    /// lines, page lines and the column header row are dropped, and every other line is offered to
    /// TryParseRosterLine.
    /// </summary>
    private List<RosterEntry> ParseCsrmRosterText(string text)
    {
        var entries = new List<RosterEntry>();
        
        // Split text into lines
        // CSRM roster appears to be in table format with columns
        // Look for patterns like: "Railroad | Number | Type | Builder | Name | Year"
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
                
            // Skip header rows
            if (line.Contains("Railroad Equipment Roster", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("California State", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("Page ", StringComparison.OrdinalIgnoreCase))
                continue;
                
            // Look for table header
            if (line.Contains("Railroad") && line.Contains("Number") && line.Contains("Type"))
                continue;
            
            // Try to parse as roster entry
            var entry = TryParseRosterLine(line);
            // Lines that TryParseRosterLine rejects, such as those with no number or nothing
            // before it, are dropped silently.
            if (entry != null)
            {
                entries.Add(entry);
            }
        }
        
        return entries;
    }
    
    /// <summary>
    /// The first standalone digit run, with an optional capital suffix, is the number, and
    /// everything before it is the railroad. For example, "SP 2926 4-4-0 Baldwin 1/1882 Sold" gives
    /// railroad "SP", number "2926", type "4-4-0", builder "Baldwin 1/", date "1882" and notes
    /// "Sold".
    /// </summary>
    private RosterEntry? TryParseRosterLine(string line)
    {
        // Common patterns in US roster PDFs:
        // "SP 2926    Mogul     2-4-2   Baldwin 1/1882 Sold to ABC, State NM, 1/26/1929 scrapped"
        // "Southern Pacific 2926 - Mogul - 4-4-0 - Baldwin, Jan 1882 - Cab Forward..."
        
        try
        {
            // Try to identify reporting mark / railroad name at the start of the line
            // The number comes after the reporting mark/railroad abbrev
            var numberMatch = Regex.Match(line, @"\b(\d+[A-Z]?)\b");
            if (!numberMatch.Success)
                return null;
                
            var number = numberMatch.Value.Trim();
            var numberPos = numberMatch.Index;
            var railroadPart = line.Substring(0, numberPos).Trim();
            
            // A line that begins with a number has no railroad part and is rejected.
            if (string.IsNullOrEmpty(railroadPart))
                return null;
            
            // After the number, the type may follow (e.g., a wheel arrangement such as "4-4-0")
            var afterNumber = line.Substring(numberPos + number.Length).Trim();
            
            // Type is taken from the first token after the number
            var typeMatch = Regex.Match(afterNumber, @"^([A-Z]?[\d\-]+[A-Z]?[A-Z]?)\s");
            // The type must consist of digits and hyphens followed by whitespace. A word type such
            // as "Mogul" fails the match and stays in the text that later becomes the builder, and
            // so does a type at the very end of the trimmed line.
            var type = typeMatch.Success ? typeMatch.Groups[1].Value : "";
            // The match length includes the trailing whitespace, so the substring begins at the
            // next token.
            var afterType = typeMatch.Success ? afterNumber.Substring(typeMatch.Length).Trim() : afterNumber;
            
            // Find the year - the first 4-digit year in the rest of the line
            var yearMatch = Regex.Match(afterType, @"\b(1[89]\d{2}|20\d{2})\b");
            var date = yearMatch.Success ? yearMatch.Groups[1].Value : "";
            
            // Builder is everything before the year
            var builder = "";
            var notes = "";
            if (yearMatch.Success)
            {
                var beforeYear = yearMatch.Index;
                builder = afterType.Substring(0, beforeYear).Trim();
                // Text after the year becomes notes. Builder keeps everything before the year,
                // including partial dates like "1/", which ExtractManufacturer strips later.
                notes = afterType.Substring(beforeYear + date.Length).Trim();
            }
            else
            {
                // Without a year the builder stays empty and all remaining text is kept as notes.
                notes = afterType;
            }
            
            // Name is usually empty in the roster itself
            var name = "";
            
            // Name is always empty on this path; only AI-parsed entries can carry one.
            return new RosterEntry
            {
                Railroad = railroadPart,
                Number = number,
                Name = name,
                Type = type,
                Builder = builder,
                Date = date,
                Notes = notes
            };
        }
        catch
        {
            // Any exception while slicing the line rejects just that line.
            return null;
        }
    }

    private PrototypeEquipment MapRosterEntryToEquipment(RosterEntry entry)
    {
        // The identification is always tagged AAR, using the normalized railroad mark and the raw
        // number.
        var reportingMark = NormalizeReportingMark(entry.Railroad);
        var number = entry.Number;
        
        var equipment = PrototypeEquipment.Create(
            identificationSystem: NorraTia.Domain.Enums.IdentificationSystem.AAR,
            equipmentType: MapTypeToEquipmentType(entry.Type));
        
        equipment.SetAarIdentification(reportingMark, number);
        // The roster type is used both as the model and as the input for the equipment type, and
        // the JSON keeps Name, Type and Notes under those property names.
        equipment.SetEquipmentDetails(
            builder: ExtractManufacturer(entry.Builder),
            model: entry.Type,
            yearBuilt: ParseYear(entry.Date),
            specificationsJson: JsonSerializer.Serialize(new { entry.Name, entry.Type, entry.Notes }));
        
        // The status is "On Display" only when the notes mention Sacramento. With an empty Name,
        // the history becomes "- Sold" for notes "Sold", because Trim removes only the leading
        // space.
        equipment.SetMuseumInformation(
            museumSource: MuseumName,
            museumLocation: MuseumLocation,
            museumCountry: MuseumCountry,
            currentStatus: entry.Notes.Contains("Sacramento", StringComparison.OrdinalIgnoreCase) ? "On Display" : "Preserved",
            rosterUrl: RosterUrl,
            history: $"{entry.Name} - {entry.Notes}".Trim());
        
        return equipment;
    }

    /// <summary>
    /// Arms are tested in order and the first match wins. Unknown names are cut to six characters,
    /// so "Sacramento Northern" becomes "Sacram" and "SP" stays "SP".
    /// </summary>
    private string NormalizeReportingMark(string railroad)
    {
        // Map common railroad names to reporting marks
        return railroad switch
        {
            var r when r.Contains("Southern Pacific", StringComparison.OrdinalIgnoreCase) => "SP",
            var r when r.Contains("Central Pacific", StringComparison.OrdinalIgnoreCase) => "CP",
            var r when r.Contains("Union Pacific", StringComparison.OrdinalIgnoreCase) => "UP",
            var r when r.Contains("Santa Fe", StringComparison.OrdinalIgnoreCase) => "ATSF",
            var r when r.Contains("AT&SF", StringComparison.OrdinalIgnoreCase) => "ATSF",
            var r when r.Contains("Virginia & Truckee", StringComparison.OrdinalIgnoreCase) => "V&T",
            _ => railroad.Length <= 6 ? railroad : railroad[..6]
        };
    }

    /// <summary>
    /// Keyword arms are checked in order, so a type containing both "Passenger" and "Freight" maps
    /// to Passenger Car. A wheel arrangement such as "4-4-0", or an empty type, matches nothing and
    /// passes through unchanged.
    /// </summary>
    private string MapTypeToEquipmentType(string type)
    {
        // Map roster types to equipment types
        return type switch
        {
            var t when t.Contains("Steam", StringComparison.OrdinalIgnoreCase) => "Steam Locomotive",
            var t when t.Contains("Diesel", StringComparison.OrdinalIgnoreCase) => "Diesel Locomotive",
            var t when t.Contains("Electric", StringComparison.OrdinalIgnoreCase) => "Electric Locomotive",
            var t when t.Contains("Passenger", StringComparison.OrdinalIgnoreCase) => "Passenger Car",
            var t when t.Contains("Coach", StringComparison.OrdinalIgnoreCase) => "Passenger Car",
            var t when t.Contains("Sleeper", StringComparison.OrdinalIgnoreCase) => "Passenger Car",
            var t when t.Contains("Dining", StringComparison.OrdinalIgnoreCase) => "Passenger Car",
            var t when t.Contains("Freight", StringComparison.OrdinalIgnoreCase) => "Freight Car",
            var t when t.Contains("Boxcar", StringComparison.OrdinalIgnoreCase) => "Freight Car",
            var t when t.Contains("Caboose", StringComparison.OrdinalIgnoreCase) => "Caboose",
            _ => type,
        };
    }

    /// <summary>
    /// Takes the leading run of characters before the first comma or digit. "Schenectady Works, May
    /// 1888" gives "Schenectady Works", "Baldwin 1/" gives "Baldwin", and a builder that starts
    /// with a digit gives null.
    /// </summary>
    private string? ExtractManufacturer(string? builder)
    {
        if (string.IsNullOrWhiteSpace(builder))
            return null;
            
        // Extract manufacturer from builder string
        // Common patterns: "Baldwin 1/1882", "Schenectady Works, May 1888"
        var manufacturer = Regex.Match(builder, @"^([^,\d]+)").Value.Trim();
        if (!string.IsNullOrWhiteSpace(manufacturer))
            return manufacturer;
            
        return null;
    }

    /// <summary>
    /// Accepts any string containing a standalone year from 1800 to 2099, so "1/1882" yields 1882.
    /// TryParse cannot fail on the four digits that matched.
    /// </summary>
    private int? ParseYear(string? date)
    {
        if (string.IsNullOrWhiteSpace(date))
            return null;
            
        // Extract 4-digit year
        var yearMatch = Regex.Match(date, @"\b(18|19|20)\d{2}\b");
        if (yearMatch.Success && int.TryParse(yearMatch.Value, out var year))
            return year;
            
        return null;
    }

    /// <summary>
    /// Waits out the rest of the 2000 ms window, so a call 500 ms after the last one waits 1500 ms.
    /// The timestamp is set after the wait, so the next call measures from this call's end.
    /// </summary>
    private async Task RateLimitAsync()
    {
        var timeSinceLastRequest = DateTime.UtcNow - _lastRequestTime;
        if (timeSinceLastRequest.TotalMilliseconds < RateLimitMs)
        {
            await Task.Delay(RateLimitMs - (int)timeSinceLastRequest.TotalMilliseconds);
        }
        _lastRequestTime = DateTime.UtcNow;
    }
}
