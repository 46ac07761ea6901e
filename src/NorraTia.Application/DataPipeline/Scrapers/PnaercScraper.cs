using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Scraper for PNAERC (Preserved North American Electric Cars) roster database.
///
/// Data source: http://www.bera.org/cgi-bin/pnaerc.pl
/// </summary>
public class PnaercScraper : IMuseumScraper
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PnaercScraper> _logger;

    private const string BaseUrl = "http://www.bera.org";
    private const string QueryUrl = "http://www.bera.org/cgi-bin/pnaerc.pl";
    private const string UserAgent = "NorraTia/1.0 Educational Platform (+https://norratia.example; contact@norratia.example)";

    /// <summary>
    /// Also used to warn when the single page fetched is full and cars may be missing.
    /// </summary>
    private const int MaxResultsPerPage = 200; // Results requested per page

    public string MuseumName => "PNAERC - Preserved North American Electric Cars";
    public string MuseumLocation => "Multiple Locations";
    public string MuseumCountry => "United States";
    public string MuseumWebsite => BaseUrl;

    public PnaercScraper(
        IHttpClientFactory httpClientFactory,
        ILogger<PnaercScraper> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The method is async with no await and just returns true without checking robots.txt.
    /// </summary>
    public async Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default)
    {
        // PNAERC is a public database; scraping is always allowed
        return true;
    }

    public async Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var httpClient = CreateHttpClient();
            // A GET on the query endpoint is the health probe; any 2xx counts as healthy.
            var response = await httpClient.GetAsync(QueryUrl, cancellationToken);
            stopwatch.Stop();

            return new ScraperHealthStatus
            {
                IsHealthy = response.IsSuccessStatusCode,
                MuseumName = MuseumName,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                ErrorMessage = response.IsSuccessStatusCode ? null : $"HTTP {response.StatusCode}"
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return new ScraperHealthStatus
            {
                IsHealthy = false,
                MuseumName = MuseumName,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                ErrorMessage = ex.Message
            };
        }
    }

    public async Task<List<PrototypeEquipment>> ScrapeAllEquipmentAsync(
        CancellationToken cancellationToken = default)
    {
        // Failures inside the loop are logged and the cars collected so far are returned, so
        // callers see a partial list rather than an exception.
        _logger.LogInformation("Starting PNAERC roster scrape (2,000+ electric railway cars)");

        var allEquipment = new List<PrototypeEquipment>();
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // The POST body never includes a page number, so only the first page can be fetched;
            // the page number is only used in logs.
            const int pageNum = 1;
            _logger.LogInformation("Fetching PNAERC page {Page}...", pageNum);

            var pageEquipment = await ScrapePageAsync(pageNum, cancellationToken);

            // ScrapePageAsync returns an empty list on fetch errors too, so a failed page also
            // ends the scrape quietly.
            if (pageEquipment.Count > 0)
            {
                allEquipment.AddRange(pageEquipment);
                _logger.LogInformation("Page {Page}: {Count} cars (total: {Total})",
                    pageNum, pageEquipment.Count, allEquipment.Count);

                // A full page may mean more cars exist, but a further request would return the
                // same first page again.
                if (pageEquipment.Count >= MaxResultsPerPage)
                {
                    _logger.LogWarning("PNAERC page {Page} was full ({Count} cars); further pages cannot be requested",
                        pageNum, pageEquipment.Count);
                }
            }

            stopwatch.Stop();
            _logger.LogInformation(
                "PNAERC scrape complete: {Count} electric railway cars in {Elapsed}s",
                allEquipment.Count, stopwatch.Elapsed.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during PNAERC scrape");
        }

        return allEquipment;
    }

    private async Task<List<PrototypeEquipment>> ScrapePageAsync(
        int pageNum,
        CancellationToken cancellationToken)
    {
        var equipment = new List<PrototypeEquipment>();

        try
        {
            var httpClient = CreateHttpClient();

            // POST request to PNAERC database - fetch all cars
            var postData = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("sel_submit", "SUBMIT"), // SEARCH submit button
                new KeyValuePair<string, string>("pagelen", MaxResultsPerPage.ToString()), // Max results per page
                new KeyValuePair<string, string>("sort1", "num_now"), // Sort by current number
                new KeyValuePair<string, string>("sort_dir1", "ASC")
            });

            // POST with the search form fields; the server returns up to pagelen results per
            // request.
            var response = await httpClient.PostAsync(QueryUrl, postData, cancellationToken);
            response.EnsureSuccessStatusCode();

            var html = await response.Content.ReadAsStringAsync(cancellationToken);
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // Each car entry starts with a <td rowspan="5"> cell

            var carCells = doc.DocumentNode.SelectNodes("//td[@rowspan='5']");

            // SelectNodes returns null, not an empty collection, when nothing matches.
            if (carCells == null || carCells.Count == 0)
            {
                _logger.LogDebug("No car entries found on page {Page}", pageNum);
                return equipment;
            }

            _logger.LogDebug("Found {Count} car entries on page {Page}", carCells.Count, pageNum);

            foreach (var carCell in carCells)
            {
                try
                {
                    // A failure in one car is logged and skipped, so one malformed entry does not
                    // lose the rest of the page.
                    var item = ParsePnaercCarCell(carCell);
                    if (item != null)
                    {
                        equipment.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse PNAERC car entry");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch PNAERC page {Page}", pageNum);
        }

        return equipment;
    }

    /// <summary>
    /// Parse PNAERC car cell with rowspan="5" containing electric railway car data.
    /// The car number comes from the cell itself; the sibling cells in the same row hold:
    /// - Cell 0: Owner/location
    /// - Cell 1: Year built
    /// - Cell 2: Builder
    /// - Cell 3: Car type description
    /// - Cell 4: Status
    /// </summary>
    private PrototypeEquipment? ParsePnaercCarCell(HtmlNode carCell)
    {
        // Extract current number from link text or cell content
        var linkNode = carCell.SelectSingleNode(".//a");
        // The link text is preferred because the cell can hold other text; without a link the
        // whole cell text is used.
        var currentNumber = linkNode?.InnerText ?? carCell.InnerText;
        currentNumber = CleanText(currentNumber);

        if (string.IsNullOrWhiteSpace(currentNumber))
            return null;

        // Extract photo URL if present
        var photoUrl = linkNode?.GetAttributeValue("href", string.Empty);
        if (string.IsNullOrEmpty(photoUrl))
        {
            photoUrl = null;
        }
        else if (!photoUrl.StartsWith("http"))
        {
            photoUrl = BaseUrl + photoUrl;
        }

        // Find sibling cells in the same row structure
        var currentRow = carCell.ParentNode;
        // Only cells without rowspan in the same row are taken; fewer than five leaves every
        // detail null.
        var nextRows = currentRow?.SelectNodes("td[not(@rowspan)]");

        string? museumLocation = null;
        string? year = null;
        string? builder = null;
        string? carType = null;
        string? status = null;

        if (nextRows != null && nextRows.Count >= 5)
        {
            // Both branches of this condition take the same InnerText.
            museumLocation = CleanText(nextRows[0].GetAttributeValue("title", "") == "ry"
                ? nextRows[0].InnerText
                : nextRows[0].InnerText);

            year = CleanText(nextRows[1].InnerText);

            builder = CleanText(nextRows[2].InnerText);

            // Car type description
            carType = CleanText(nextRows[3].InnerText);

            status = CleanText(nextRows[4].InnerText);
        }

        // Parse car number to extract railroad code and number
        var (railroad, carNumberNum) = ParseCarNumber(currentNumber);

        // Fall back to a railroad code derived from the owner/location name
        if (string.IsNullOrWhiteSpace(railroad) && !string.IsNullOrWhiteSpace(museumLocation))
        {
            // Used only when the car number carries no alphabetic prefix.
            railroad = ExtractRailroadCode(museumLocation);
        }

        // Determine equipment type from car type description
        var equipmentType = DetermineEquipmentType(carType);

        // Create equipment entity
        var equipment = PrototypeEquipment.Create(
            IdentificationSystem.AAR_UMR, // Use AAR system for electric cars
            equipmentType);

        if (!string.IsNullOrWhiteSpace(carNumberNum))
        {
            // Cars whose number yields nothing get no AAR identification; "ELEC" stands in when no
            // railroad code is found.
            equipment.SetAarIdentification(railroad ?? "ELEC", carNumberNum, false);
        }

        // Parse year and set builder
        var yearInt = ParseYear(year);
        equipment.SetEquipmentDetails(
            builder: builder,
            model: carType,
            yearBuilt: yearInt);

        equipment.SetMuseumInformation(
            museumSource: "PNAERC",
            museumLocation: museumLocation,
            museumCountry: "USA",
            currentStatus: status ?? "Preserved",
            rosterUrl: photoUrl);

        return equipment;
    }

    /// <summary>
    /// Extract railroad code from a railway name
    /// </summary>
    private string? ExtractRailroadCode(string railwayName)
    {
        if (string.IsNullOrWhiteSpace(railwayName))
            return null;

        // Common patterns in PNAERC
        var knownRailways = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Chicago Transit Authority", "CTA" },
            { "Pacific Electric", "PE" },
            { "Los Angeles Railway", "LARY" },
            { "Philadelphia Rapid Transit", "PRT" },
            { "Boston Elevated", "BERy" },
            { "Brooklyn Rapid Transit", "BRT" },
            { "Interborough Rapid Transit", "IRT" },
            { "Twin City Rapid Transit", "TCRT" },
            { "Detroit United Railway", "DUR" },
            { "San Francisco Municipal", "MUNI" },
            { "Toronto Transit Commission", "TTC" }
        };

        foreach (var (name, code) in knownRailways)
        {
            if (railwayName.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return code;
            }
        }

        // Fall back to a short first word as the code
        var parts = railwayName.Split(' ');
        // Example: "Seashore Trolley Museum" gives nothing (8 letters), while "Ohio Railway" gives
        // "OHIO". Split on "" yields one empty part, which is not returned because blank input
        // exits earlier.
        if (parts.Length > 0 && parts[0].Length <= 5)
        {
            return parts[0].ToUpperInvariant();
        }

        return null;
    }

    private (string? railroad, string? number) ParseCarNumber(string carNumber)
    {
        // Common formats:
        // "CTA 1234" - Railroad + Number
        // "1234" - Number only
        // "PE 456" - Railroad + Number

        if (string.IsNullOrWhiteSpace(carNumber))
            return (null, null);

        // Pattern: RAILROAD NUMBER (e.g., "CTA 1234")
        var parts = carNumber.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Example: "CTA 1234" gives ("CTA", "1234"); "CTA 12A" also matches because only a leading
        // digit is required in the second part.
        if (parts.Length >= 2 && Regex.IsMatch(parts[0], @"^[A-Za-z&]+$") && Regex.IsMatch(parts[1], @"^\d+"))
        {
            return (parts[0].ToUpperInvariant(), parts[1]);
        }

        // Pattern: Number only (e.g., "1234")
        if (Regex.IsMatch(carNumber, @"^\d+$"))
        {
            return (null, carNumber);
        }

        // Pattern: Just use the whole thing as the number
        return (null, carNumber);
    }

    private string DetermineEquipmentType(string? carType)
    {
        if (string.IsNullOrWhiteSpace(carType))
            return "ELECTRIC_CAR";

        var typeLower = carType.ToLowerInvariant();

        // Tested before the streetcar rule, because "trolley coach" also contains "trolley".
        if (typeLower.Contains("trolley coach") || typeLower.Contains("trolleybus"))
            return "TROLLEY_COACH";

        if (typeLower.Contains("streetcar") || typeLower.Contains("trolley") || typeLower.Contains("tram"))
            return "STREETCAR";

        if (typeLower.Contains("interurban"))
            return "INTERURBAN";

        if (typeLower.Contains("rapid") || typeLower.Contains("subway") || typeLower.Contains("metro"))
            return "RAPID_TRANSIT";

        if (typeLower.Contains("locomotive") || typeLower.Contains("electric loco"))
            return "ELECTRIC_LOCOMOTIVE";

        // "work" is also a substring of words like "network", so this test can be broad.
        if (typeLower.Contains("work") || typeLower.Contains("mow"))
            return "WORK_EQUIPMENT";

        return "ELECTRIC_CAR";
    }

    private int? ParseYear(string? dateString)
    {
        if (string.IsNullOrWhiteSpace(dateString))
            return null;

        // Extract 4-digit year
        var regex = new Regex(@"\b(18|19|20)\d{2}\b");
        var match = regex.Match(dateString);

        if (match.Success && int.TryParse(match.Value, out var year))
        {
            return year;
        }

        return null;
    }

    private string CleanText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // A single pass of replacing double spaces collapses each run of spaces by only about
        // half: four spaces become two.
        return HttpUtility.HtmlDecode(text)
            .Trim()
            .Replace("\n", " ")
            .Replace("\r", " ")
            .Replace("  ", " ");
    }

    private HttpClient CreateHttpClient()
    {
        var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        // A fresh client is made per request and the header is added each time, so headers never
        // accumulate on a shared instance.
        httpClient.Timeout = TimeSpan.FromSeconds(30);
        return httpClient;
    }
}
