using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Utilities;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Factory for creating museum scrapers based on roster format and museum capabilities
/// </summary>
public class MuseumScraperFactory
{
    private readonly ILogger<MuseumScraperFactory> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PdfRosterParser _pdfParser;
    private readonly AiPdfRosterParser _aiParser;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Known museums with specialized scraper implementations.
    /// Key: museum name pattern (partial match, case-insensitive)
    /// Value: scraper type to instantiate
    /// </summary>
    private static readonly Dictionary<string, Type> SpecializedScrapers = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Illinois Railway Museum", typeof(IrmRosterScraper) },
        { "California State Railroad Museum", typeof(CsrmRosterScraper) },
        { "PNAERC", typeof(PnaercScraper) },
        { "Preserved North American Electric", typeof(PnaercScraper) }
    };

    public MuseumScraperFactory(
        ILogger<MuseumScraperFactory> logger,
        ILoggerFactory loggerFactory,
        IHttpClientFactory httpClientFactory,
        PdfRosterParser pdfParser,
        AiPdfRosterParser aiParser,
        IConfiguration configuration,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _httpClientFactory = httpClientFactory;
        _pdfParser = pdfParser;
        _aiParser = aiParser;
        _configuration = configuration;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Create appropriate scraper for a museum based on its roster format
    /// Checks for specialized scrapers first, then falls back to generic scrapers
    /// </summary>
    public async Task<IMuseumScraper?> CreateScraperAsync(
        MuseumMetadata museum,
        CancellationToken cancellationToken = default)
    {
        // Returns null rather than throwing when the museum is skipped, is unrecognized or its
        // format is Unknown, so batch callers can simply drop it.
        _logger.LogInformation("Creating scraper for {Museum} ({Country})", museum.Name, museum.Country);

        // This flag is checked before any network request, so a museum that disallows scraping is
        // never contacted, even for format detection.
        if (!museum.AllowsScraping)
        {
            _logger.LogWarning("{Museum} does not allow scraping (robots.txt)", museum.Name);
            return null;
        }

        // Check for specialized scraper first (takes priority)
        var specializedScraper = TryCreateSpecializedScraper(museum);
        // A registered specialized scraper always wins over format detection, so no HEAD or GET
        // request is made for a known museum.
        if (specializedScraper != null)
        {
            _logger.LogInformation("Using specialized scraper {ScraperType} for {Museum}",
                specializedScraper.GetType().Name, museum.Name);
            return specializedScraper;
        }

        // Fall back to detecting roster format and using generic scraper
        // Check if roster URL is accessible and what format it is
        var rosterFormat = await DetectRosterFormatAsync(museum, cancellationToken);
        _logger.LogInformation("Detected roster format for {Museum}: {Format}", museum.Name, rosterFormat);

        // Unknown maps to null, so a museum with neither a reachable roster URL nor a reachable
        // website gets no scraper.
        return rosterFormat switch
        {
            RosterFormat.PDF => CreatePdfScraper(museum),
            RosterFormat.HTML => CreateHtmlScraper(museum),
            _ => null
        };
    }

    /// <summary>
    /// Try to create a specialized scraper for known museums
    /// </summary>
    private IMuseumScraper? TryCreateSpecializedScraper(MuseumMetadata museum)
    {
        // Patterns are substring matches in dictionary order and the first one that resolves wins;
        // "PNAERC" and "Preserved North American Electric" both lead to the same type, so either
        // spelling of the name matches.
        foreach (var (pattern, scraperType) in SpecializedScrapers)
        {
            // Case-insensitive substring test, so a name like "The Illinois Railway Museum Roster"
            // still matches its pattern.
            if (museum.Name.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Try to resolve from DI container first
                    var scraper = _serviceProvider.GetService(scraperType) as IMuseumScraper;
                    // GetService returns null for a type that is not registered; the loop then
                    // tries the remaining patterns and may end in generic format detection.
                    if (scraper != null)
                    {
                        _logger.LogDebug("Resolved specialized scraper {Type} for pattern '{Pattern}'",
                            scraperType.Name, pattern);
                        return scraper;
                    }
                }
                catch (Exception ex)
                {
                    // A resolution failure is only logged, so one broken registration falls back
                    // to the generic path instead of failing the whole museum.
                    _logger.LogWarning(ex, "Failed to create specialized scraper {Type} for {Museum}",
                        scraperType.Name, museum.Name);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Detect the roster format by checking if the roster URL is accessible
    /// </summary>
    private async Task<RosterFormat> DetectRosterFormatAsync(
        MuseumMetadata museum,
        CancellationToken cancellationToken)
    {
        try
        {
            // First, try the roster URL if we have one
            var httpClient = _httpClientFactory.CreateClient();
            // Headers and timeout are set on a fresh client from the factory, so they do not leak
            // into other named or default clients.
            httpClient.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 Museum Scraper (+https://norratia.example)");
            // Kept short because detection makes at most two requests per museum before scraping
            // starts.
            httpClient.Timeout = TimeSpan.FromSeconds(15);

            // The roster URL is tried before the website because it is the more specific source;
            // the website is only the fallback.
            if (!string.IsNullOrEmpty(museum.RosterUrl))
            {
                // Check if it's a direct PDF URL
                if (museum.RosterUrl.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // An extension match is trusted without any request, so a ".pdf" URL that
                    // actually serves HTML is still treated as PDF.
                    return RosterFormat.PDF;
                }

                // Try to fetch and check Content-Type
                try
                {
                    // HEAD fetches only headers, which is enough to read Content-Type without
                    // downloading a possibly large PDF.
                    var response = await httpClient.SendAsync(
                        new HttpRequestMessage(HttpMethod.Head, museum.RosterUrl),
                        cancellationToken);

                    if (response.IsSuccessStatusCode && response.Content.Headers.ContentType != null)
                    {
                        // MediaType excludes parameters, so "text/html; charset=utf-8" compares as
                        // "text/html".
                        var contentType = response.Content.Headers.ContentType.MediaType?.ToLowerInvariant();

                        if (contentType == "application/pdf")
                        {
                            return RosterFormat.PDF;
                        }
                        else if (contentType?.StartsWith("text/html") == true)
                        {
                            return RosterFormat.HTML;
                        }
                    }

                    // Reachable without a clear content type
                    if (response.IsSuccessStatusCode)
                    {
                        // Any other successful content type, or none at all, is treated as HTML
                        // rather than Unknown.
                        _logger.LogDebug("Roster URL reachable but no clear content type for {Museum}, assuming HTML",
                            museum.Name);
                        return RosterFormat.HTML;
                    }
                }
                catch (HttpRequestException httpEx) when (httpEx.Message.Contains("SSL") || httpEx.Message.Contains("certificate"))
                {
                    // Only HttpRequestException messages mentioning SSL or certificate are caught
                    // here; other HTTP errors and timeouts go to the outer catch.
                    _logger.LogDebug("SSL issue accessing roster URL for {Museum}, trying main website", museum.Name);
                    // Fall through to check website
                }
            }

            // Try the main website
            if (!string.IsNullOrEmpty(museum.Website))
            {
                try
                {
                    // Unlike the roster check this is a full GET, because the page body is needed
                    // for the PDF-link search below.
                    var website = await httpClient.GetAsync(museum.Website, cancellationToken);

                    if (website.IsSuccessStatusCode)
                    {
                        var html = await website.Content.ReadAsStringAsync(cancellationToken);

                        // Check if there's a PDF link on the main page
                        if (Regex.IsMatch(html, @"roster.*\.pdf|collection.*\.pdf|equipment.*\.pdf", RegexOptions.IgnoreCase))
                        {
                            // Matches any text where "roster", "collection" or "equipment" is
                            // followed later by ".pdf", not only inside a link, so prose can
                            // trigger a PDF result.
                            return RosterFormat.PDF;
                        }

                        // Default to HTML scraper if website is accessible
                        _logger.LogDebug("Website reachable for {Museum}, using HTML scraper", museum.Name);
                        // An unsuccessful status here does not return; it falls through to Unknown
                        // below.
                        return RosterFormat.HTML;
                    }
                }
                catch (HttpRequestException httpEx) when (httpEx.Message.Contains("SSL") || httpEx.Message.Contains("certificate"))
                {
                    // A certificate failure on the website is still treated as HTML, which differs
                    // from the roster-URL case, where it only falls through.
                    _logger.LogWarning("SSL certificate issue for {Museum}: {Error}",
                        museum.Name, httpEx.Message);
                    // Return HTML as fallback for SSL-broken sites - the scraper may still work
                    return RosterFormat.HTML;
                }
            }

            // Reached when both URLs are empty, or when the requests completed with non-success
            // status codes.
            _logger.LogDebug("No accessible URL for {Museum}", museum.Name);
            return RosterFormat.Unknown;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Timeouts and non-SSL HTTP errors land here; the museum is then guessed as HTML as
            // long as any URL is set.
            _logger.LogWarning(ex, "Failed to detect roster format for {Museum}", museum.Name);
            // If we can't determine, prefer HTML if we have a website
            if (!string.IsNullOrEmpty(museum.RosterUrl) || !string.IsNullOrEmpty(museum.Website))
            {
                return RosterFormat.HTML;
            }
            return RosterFormat.Unknown;
        }
    }

    /// <summary>
    /// Create PDF roster scraper
    /// </summary>
    private IMuseumScraper CreatePdfScraper(MuseumMetadata museum)
    {
        _logger.LogInformation("Creating PDF scraper for {Museum}", museum.Name);
        // Generic scrapers are built per museum with direct construction instead of DI, because
        // each needs the museum's own metadata.
        return new GenericPdfScraper(
            _loggerFactory.CreateLogger<GenericPdfScraper>(),
            _httpClientFactory,
            _pdfParser,
            _aiParser,
            museum);
    }

    /// <summary>
    /// Create HTML scraper
    /// </summary>
    private IMuseumScraper CreateHtmlScraper(MuseumMetadata museum)
    {
        _logger.LogInformation("Creating HTML scraper for {Museum}", museum.Name);
        return new GenericHtmlScraper(
            _loggerFactory.CreateLogger<GenericHtmlScraper>(),
            _httpClientFactory,
            _aiParser,
            museum);
    }

    /// <summary>
    /// Create scrapers for multiple museums
    /// </summary>
    public async Task<List<IMuseumScraper>> CreateScrapersAsync(
        List<MuseumMetadata> museums,
        CancellationToken cancellationToken = default)
    {
        // Order matches the input list, minus the museums that were skipped or failed.
        var scrapers = new List<IMuseumScraper>();

        foreach (var museum in museums)
        {
            try
            {
                // Cancellation of the caller's token is not caught below, so it stops the whole
                // batch instead of being logged as a failure for one museum.
                var scraper = await CreateScraperAsync(museum, cancellationToken);
                if (scraper != null)
                {
                    scrapers.Add(scraper);
                    _logger.LogInformation("Created scraper for {Museum}", museum.Name);
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Failed to create scraper for {Museum}", museum.Name);
            }
        }

        // Count can be lower than Total because skipped, undetected and failed museums are left
        // out.
        _logger.LogInformation("Created {Count} scrapers from {Total} museums",
            scrapers.Count, museums.Count);

        return scrapers;
    }
}

/// <summary>
/// Museum metadata for scraping configuration
/// </summary>
public class MuseumMetadata
{
    public string Name { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to empty, which format detection treats the same as missing.
    /// </summary>
    public string Website { get; set; } = string.Empty;
    public string? RosterUrl { get; set; }
    /// <summary>
    /// Defaults to false, so museums must opt in before any scraper is created.
    /// </summary>
    public bool AllowsScraping { get; set; }
    public string? Notes { get; set; }
}
