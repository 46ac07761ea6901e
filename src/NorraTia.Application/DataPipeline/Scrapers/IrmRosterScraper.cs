using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Scraper for Illinois Railway Museum roster (https://www.irm.org/roster/)
/// 
/// IRM Roster is organized by category:
/// - Steam Locomotives
/// - Diesel Locomotives
/// - Electric Locomotives
/// - Electric Box Motors
/// - Interurban Cars
/// - Rapid Transit Cars
/// - Street Cars
/// - Trolley Coaches
/// - Passenger Cars
/// - Freight Cars
/// - Work Equipment
/// - Motor Coaches
/// </summary>
public class IrmRosterScraper : IMuseumScraper
{
    /// <summary>
    /// Only the factory is held; every request builds a fresh client from it, so per-request header
    /// and timeout settings never leak between calls.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<IrmRosterScraper> _logger;
    
    private const string BaseUrl = "https://www.irm.org";
    private const string RosterIndexUrl = "https://www.irm.org/roster/index.html";
    private const string UserAgent = "NorraTia/1.0 Educational Platform (+https://norratia.example; contact@norratia.example)";
    /// <summary>
    /// Applied after every category page and after every detail page, so a category of 50 items
    /// costs at least 100 seconds of waiting.
    /// </summary>
    private const int RateLimitMs = 2000; // 2 seconds between requests

    public string MuseumName => "Illinois Railway Museum";
    public string MuseumLocation => "Union, IL";
    public string MuseumCountry => "United States";
    public string MuseumWebsite => BaseUrl;

    public IrmRosterScraper(
        IHttpClientFactory httpClientFactory,
        ILogger<IrmRosterScraper> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Check if scraping is allowed per robots.txt
    /// </summary>
    public async Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default)
    {
        // A missing or unreachable robots.txt allows scraping, but any exception here refuses it,
        // so a network fault blocks the run.
        try
        {
            var robotsUrl = "https://www.irm.org/robots.txt";
            var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.GetAsync(robotsUrl, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Could not fetch robots.txt from IRM");
                return true; // Default to allowing if robots.txt not found
            }

            // This is a plain substring test, not a robots.txt parser: it ignores user-agent
            // groups, and any rule starting with "/roster" blocks everything.
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            
            // Check if roster pages are disallowed
            if (content.Contains("Disallow: /roster", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("IRM robots.txt disallows /roster scraping");
                return false;
            }

            _logger.LogInformation("IRM scraping is allowed per robots.txt");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking robots.txt");
            return false;
        }
    }

    public async Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        
        try
        {
            var httpClient = _httpClientFactory.CreateClient();
            // A 10-second limit keeps health checks short, unlike the 30 seconds used for page
            // fetches.
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            // Only the site root is probed, so a healthy result says nothing about whether the
            // roster pages still load.
            var response = await httpClient.GetAsync(BaseUrl, cancellationToken);
            sw.Stop();
            
            return new ScraperHealthStatus
            {
                IsHealthy = response.IsSuccessStatusCode,
                MuseumName = MuseumName,
                ResponseTimeMs = sw.ElapsedMilliseconds,
                ErrorMessage = response.IsSuccessStatusCode ? null : $"HTTP {response.StatusCode}"
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ScraperHealthStatus
            {
                IsHealthy = false,
                MuseumName = MuseumName,
                ResponseTimeMs = sw.ElapsedMilliseconds,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Returns whatever was collected; failures of categories or items are logged and skipped, not
    /// thrown. Cancellation during a delay propagates.
    /// </summary>
    public async Task<List<PrototypeEquipment>> ScrapeAllEquipmentAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting IRM roster scrape");
        var allEquipment = new List<PrototypeEquipment>();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Step 1: Get list of all category pages from the roster index
        var categories = await GetRosterCategoriesAsync(cancellationToken);
        _logger.LogInformation("Found {Count} equipment categories at IRM", categories.Count);

        // Step 2: Scrape each category
        foreach (var (categoryName, categoryUrl) in categories)
        {
            _logger.LogInformation("Scraping category: {Category}", categoryName);
            var categoryEquipment = await ScrapeCategoryAsync(
                categoryName, 
                categoryUrl, 
                cancellationToken);
            
            allEquipment.AddRange(categoryEquipment);
            
            // Rate limiting: Wait 2 seconds between categories
            await Task.Delay(RateLimitMs, cancellationToken);
        }

        sw.Stop();
        _logger.LogInformation(
            "IRM roster scrape complete: {Count} pieces of equipment in {ElapsedSeconds}s",
            allEquipment.Count,
            sw.Elapsed.TotalSeconds);

        return allEquipment;
    }

    /// <summary>
    /// Get list of all equipment category pages from main roster index
    /// </summary>
    private async Task<List<(string Name, string Url)>> GetRosterCategoriesAsync(CancellationToken cancellationToken)
    {
        // On failure this returns the list as filled so far, which is empty when the index fetch
        // throws, so the whole scrape then yields nothing.
        var categories = new List<(string, string)>();
        
        try
        {
            // The index page is fetched, which fails the method if the site is down, but its
            // content is not read; the categories always come from the fixed table below.
            var html = await FetchPageAsync(RosterIndexUrl, cancellationToken);
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // IRM lists categories with links like:
            // <a href="/roster/steam.html">Steam Locomotives</a>
            // <a href="/roster/diesel.html">Diesel Locomotives</a>
            // etc.

            var categoryMappings = new Dictionary<string, string>
            {
                { "Steam Locomotives", "/roster/steam.html" },
                { "Diesel Locomotives", "/roster/diesel.html" },
                { "Electric Locomotives", "/roster/eloco.html" },
                { "Electric Box Motors", "/roster/emotor.html" },
                { "Interurban Cars", "/roster/inter.html" },
                { "Rapid Transit Cars", "/roster/rapid.html" },
                { "Street Cars", "/roster/street.html" },
                { "Trolley Coaches", "/roster/trolley.html" },
                { "Passenger Cars", "/roster/passenger.html" },
                { "Freight Cars", "/roster/freight.html" },
                { "Work Equipment", "/roster/mow.html" },
                { "Motor Coaches", "/roster/motorcoach.html" }
            };

            foreach (var (name, url) in categoryMappings)
            {
                categories.Add((name, BaseUrl + url));
            }

            _logger.LogInformation("Identified {Count} roster categories", categories.Count);
            return categories;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get roster categories");
            return categories;
        }
    }

    /// <summary>
    /// Scrape all equipment items in a category
    /// </summary>
    private async Task<List<PrototypeEquipment>> ScrapeCategoryAsync(
        string categoryName,
        string categoryUrl,
        CancellationToken cancellationToken)
    {
        // Any failure loading or parsing the category page leaves this list empty, so the category
        // contributes zero items instead of aborting the run.
        var equipment = new List<PrototypeEquipment>();

        try
        {
            var html = await FetchPageAsync(categoryUrl, cancellationToken);
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // Find all links to equipment detail pages
            // Format: <a href="/cgi-bin/rsearch.cgi?whichRR=CB&Q&rr_nbr=748">Model: 3600, Build Date: 1937, AAR Car Type Code: PA, P720B</a>

            var links = doc.DocumentNode.SelectNodes("//a[contains(@href, '/cgi-bin/rsearch.cgi')]");
            
            // SelectNodes returns null, not an empty collection, when nothing matches, so both
            // cases are checked.
            if (links == null || !links.Any())
            {
                _logger.LogWarning("No equipment links found in category: {Category}", categoryName);
                return equipment;
            }

            _logger.LogInformation(
                "Found {Count} equipment items in {Category}",
                links.Count,
                categoryName);

            foreach (var link in links)
            {
                // Each item has its own catch, so one bad detail page costs only that item. The
                // delay is skipped when an item throws.
                try
                {
                    var equipmentUrl = link.Attributes["href"]?.Value;
                    if (string.IsNullOrEmpty(equipmentUrl))
                        continue;

                    // Ensure absolute URL
                    if (!equipmentUrl.StartsWith("http"))
                        equipmentUrl = BaseUrl + equipmentUrl;

                    // Fetch individual equipment page
                    var npe = await ScrapeEquipmentDetailAsync(categoryName, equipmentUrl, cancellationToken);
                    if (npe != null)
                    {
                        equipment.Add(npe);
                    }

                    // Rate limiting per equipment item
                    await Task.Delay(RateLimitMs, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to scrape individual equipment item");
                    // Continue with next item rather than failing entire category
                }
            }

            _logger.LogInformation(
                "Scraped {Count} items from {Category}",
                equipment.Count,
                categoryName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scrape category: {Category}", categoryName);
        }

        return equipment;
    }

    /// <summary>
    /// Scrape detailed information for a single piece of equipment
    /// </summary>
    private async Task<PrototypeEquipment?> ScrapeEquipmentDetailAsync(
        string category,
        string detailUrl,
        CancellationToken cancellationToken)
    {
        try
        {
            var html = await FetchPageAsync(detailUrl, cancellationToken);
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // Parse the equipment specifications from the text
            var specs = ParseSpecifications(html);

            // A page with none of the known keys is treated as not an equipment page and skipped.
            if (specs.Count == 0)
            {
                _logger.LogWarning("No specifications found at {Url}", detailUrl);
                return null;
            }

            // Extract reporting mark and car number from URL
            var (reportingMark, carNumber) = ExtractReportingMarkAndNumber(detailUrl, specs);

            // Both the mark and the number are needed for AAR identification; without them the
            // item is dropped, not stored half-filled.
            if (string.IsNullOrEmpty(reportingMark) || string.IsNullOrEmpty(carNumber))
            {
                _logger.LogWarning("Could not determine reporting mark/number from {Url}", detailUrl);
                return null;
            }

            var npe = PrototypeEquipment.Create(
                IdentificationSystem.AAR,
                MapCategoryToType(category),
                null);

            npe.SetAarIdentification(reportingMark, carNumber, false);
            
            npe.SetEquipmentDetails(
                builder: GetSpec(specs, "Builder"),
                model: GetSpec(specs, "Model"),
                yearBuilt: ParseYear(GetSpec(specs, "Year Built")),
                horsepower: ParseInt(GetSpec(specs, "Horsepower")),
                specificationsJson: JsonSerializer.Serialize(specs));

            npe.SetMuseumInformation(
                museumSource: MuseumName,
                museumLocation: MuseumLocation,
                museumCountry: MuseumCountry,
                currentStatus: "Preserved",
                rosterUrl: detailUrl,
                photoAlbumUrl: ExtractPhotoAlbumUrl(doc),
                history: GetSpec(specs, "Description"));

            _logger.LogInformation(
                "Scraped: {Mark} {Number} ({Model})",
                reportingMark,
                carNumber,
                GetSpec(specs, "Model"));

            return npe;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scrape equipment detail from {Url}", detailUrl);
            return null;
        }
    }

    /// <summary>
    /// Fetch a page with proper headers and error handling
    /// </summary>
    private async Task<string> FetchPageAsync(string url, CancellationToken cancellationToken)
    {
        var httpClient = _httpClientFactory.CreateClient();
        // This is safe only because each call creates a new client; adding User-Agent to a shared
        // client would stack duplicate values.
        httpClient.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        httpClient.Timeout = TimeSpan.FromSeconds(30);

        var response = await httpClient.GetAsync(url, cancellationToken);
        // Non-success status codes throw here, and the callers turn them into a skipped category
        // or item.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// Parse multi-line specification format into dictionary
    /// IRM format: "Key: Value Line 2 more text Key2: Value2"
    /// </summary>
    private Dictionary<string, string> ParseSpecifications(string html)
    {
        var specs = new Dictionary<string, string>();

        // Define known specification keys
        string[] knownKeys = new[]
        {
            "Builder", "Year Built", "Model", "Horsepower", "Length", "Width", 
            "Height", "Weight", "Brakes", "Engine", "Motors", "Trucks", 
            "Description"
        };

        // For each known key, extract everything after it up to the next known key
        foreach (var key in knownKeys)
        {
            // Lazy capture up to the next known key or end of input. Example: "Builder: ALCO Year
            // Built: 1937" gives Builder = "ALCO" and Year Built = "1937".
            var pattern = Regex.Escape(key) + ":(.*?)(?=(?:" + 
                string.Join("|", knownKeys.Select(Regex.Escape)) + 
                ":|$))";

            // Singleline lets a value span line breaks. Only the first occurrence of each key is
            // used.
            var match = Regex.Match(html, pattern, RegexOptions.Singleline | RegexOptions.None);
            if (match.Success)
            {
                var value = match.Groups[1].Value.Trim();
                // Strip HTML tags
                value = Regex.Replace(value, "<[^>]+>", "").Trim();
                specs[key] = value;
            }
        }

        return specs;
    }

    /// <summary>
    /// Extract reporting mark and car number from URL
    /// </summary>
    private (string mark, string number) ExtractReportingMarkAndNumber(string url, Dictionary<string, string> specs)
    {
        // Extract from URL parameters
        // Format: /cgi-bin/rsearch.cgi?whichRR=CB&Q&rr_nbr=748
        var urlMatch = Regex.Match(url, @"[?&]\w+=((?:[^&=]|&(?!\w+=))+)&\w+=(\d+)");
        
        if (urlMatch.Success)
        {
            // '+' is turned into a space before unescaping, because query strings may encode
            // spaces as '+'.
            var rrParam = Uri.UnescapeDataString(urlMatch.Groups[1].Value.Replace("+", " "));
            var number = urlMatch.Groups[2].Value;
            
            // This might be "whichRR=Chicago%20Burlington%20%26%20Quincy" for example
            // We need to extract reporting mark from the RR name
            var mark = NormalizeReportingMark(rrParam);
            
            return (mark, number);
        }

        return (string.Empty, string.Empty);
    }

    /// <summary>
    /// Normalize railroad name to standard reporting mark
    /// </summary>
    private string NormalizeReportingMark(string mark)
    {
        // Map common railroad names to reporting marks
        var mappings = new Dictionary<string, string>
        {
            { "Chicago Burlington & Quincy", "CB&Q" },
            { "Chicago Burlington and Quincy", "CB&Q" },
            { "Burlington Northern", "BN" },
            { "Union Pacific", "UP" },
            { "Santa Fe", "ATSF" },
            { "Atchison Topeka & Santa Fe", "ATSF" },
            { "Chicago & North Western", "C&NW" },
            { "Illinois Central", "IC" },
            { "Milwaukee Road", "MILW" }
        };

        // Substring matching means the first table entry contained anywhere in the name wins;
        // unmatched names are returned unchanged as the mark.
        foreach (var (name, code) in mappings)
        {
            if (mark.Contains(name, StringComparison.OrdinalIgnoreCase))
                return code;
        }

        return mark;
    }

    /// <summary>
    /// Get specification value by key
    /// </summary>
    private string? GetSpec(Dictionary<string, string> specs, string key)
    {
        return specs.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Parse year from text (takes the first four-digit year)
    /// </summary>
    private int? ParseYear(string? yearStr)
    {
        if (string.IsNullOrEmpty(yearStr))
            return null;

        // Takes the first four consecutive digits, so "c. 1937-1940" gives 1937, and "12345" gives
        // 1234.
        var match = Regex.Match(yearStr, @"\d{4}");
        return match.Success ? int.Parse(match.Value) : null;
    }

    /// <summary>
    /// Parse dimension string into feet (decimal)
    /// Format: "22'" or "22ft 6" etc
    /// </summary>
    private decimal? ParseDimension(string? dimension)
    {
        if (string.IsNullOrEmpty(dimension))
            return null;

        // Feet must be followed by "ft" or an apostrophe; inches are optional. "22' 6" gives 22 +
        // 6/12 = 22.5.
        var match = Regex.Match(dimension, @"(\d+)(?:ft|')\s*(\d+)?");
        
        if (match.Success)
        {
            var feet = decimal.Parse(match.Groups[1].Value);
            var inches = match.Groups[2].Success ? decimal.Parse(match.Groups[2].Value) : 0;
            return feet + (inches / 12);
        }

        return null;
    }

    /// <summary>
    /// Parse weight string
    /// </summary>
    private int? ParseWeight(string? weight)
    {
        // Read as ParseInt reads a number, so "1,200 lbs" gives 1200, and units are ignored.
        return ParseInt(weight);
    }

    /// <summary>
    /// Parse integer from string
    /// </summary>
    private int? ParseInt(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        // The first number is taken, with thousands separators dropped, e.g. "1,500 hp" gives 1500.
        // Very long digit runs make int.Parse throw, which fails the whole item.
        var match = Regex.Match(value, @"\d{1,3}(?:,\d{3})+|\d+");
        return match.Success ? int.Parse(match.Value.Replace(",", "")) : null;
    }

    /// <summary>
    /// Map IRM category names to standard equipment types
    /// </summary>
    private string MapCategoryToType(string category)
    {
        // Categories without a case here, such as Work Equipment, Electric Box Motors and Motor
        // Coaches, pass through as their plural name.
        return category switch
        {
            "Steam Locomotives" => "Steam Locomotive",
            "Diesel Locomotives" => "Diesel Locomotive",
            "Electric Locomotives" => "Electric Locomotive",
            "Passenger Cars" => "Passenger Car",
            "Freight Cars" => "Freight Car",
            "Rapid Transit Cars" => "Rapid Transit Car",
            "Street Cars" => "Street Car",
            "Trolley Coaches" => "Trolley Coach",
            "Interurban Cars" => "Interurban Car",
            _ => category
        };
    }

    /// <summary>
    /// Extract photo album URL from the equipment page
    /// </summary>
    private string? ExtractPhotoAlbumUrl(HtmlDocument doc)
    {
        try
        {
            var photoLink = doc.DocumentNode.SelectSingleNode("//a[contains(text(), 'Photo Album')]");
            // The href is returned as written on the page and may be relative.
            return photoLink?.Attributes["href"]?.Value;
        }
        catch
        {
            return null;
        }
    }
}
