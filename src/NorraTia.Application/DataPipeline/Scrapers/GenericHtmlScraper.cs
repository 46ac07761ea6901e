/*
 * Builds prototype equipment records from a museum whose roster is published as an HTML page. The
 * scraper downloads the page and reduces it to plain text. It then hands that text to
 * AiPdfRosterParser and maps each returned entry onto a PrototypeEquipment with the museum's
 * details attached. All museum facts, including whether scraping is allowed and which URL to read,
 * come from the MuseumMetadata passed in, so one class serves any such museum.
 */
using System.Diagnostics;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Utilities;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DataPipeline.Scrapers;

/// <summary>
/// Scraper for a museum whose roster is an HTML page: the page text goes to the AI roster parser
/// and each entry becomes an AAR-identified prototype record.
/// </summary>
public class GenericHtmlScraper : IMuseumScraper
{
    private readonly ILogger<GenericHtmlScraper> _logger;
    private readonly HttpClient _httpClient;
    private readonly AiPdfRosterParser _aiParser;
    private readonly MuseumMetadata _museum;

    public string MuseumName => _museum.Name;
    public string MuseumLocation => _museum.Location;
    public string MuseumCountry => _museum.Country;
    public string MuseumWebsite => _museum.Website;

    /// <summary>
    /// Falls back to the museum's website when no separate roster URL is set. Health checks and
    /// scrapes then read that page instead.
    /// </summary>
    private string RosterUrl => _museum.RosterUrl ?? _museum.Website;

    public GenericHtmlScraper(ILogger<GenericHtmlScraper> logger, IHttpClientFactory httpClientFactory, AiPdfRosterParser aiParser, MuseumMetadata museum)
    {
        _logger = logger;
        // One client is created per scraper instance and reused for both the health check and the
        // scrape.
        _httpClient = httpClientFactory.CreateClient();
        _aiParser = aiParser;
        _museum = museum;
    }

    /// <summary>
    /// Only reports the metadata flag. Nothing here stops a caller from scraping when it is false.
    /// </summary>
    public Task<bool> IsScrapeAllowedAsync(CancellationToken cancellationToken = default) => Task.FromResult(_museum.AllowsScraping);

    public async Task<ScraperHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the health check does not
            // download the page body.
            using var response = await _httpClient.GetAsync(RosterUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status throws HttpRequestException, which the catch below turns into
            // an unhealthy result. Other exceptions, such as a cancellation, are not caught and
            // propagate.
            response.EnsureSuccessStatusCode();
            return new ScraperHealthStatus { IsHealthy = true, MuseumName = MuseumName, ResponseTimeMs = stopwatch.ElapsedMilliseconds };
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            _logger.LogError(ex, "Health check failed for {Museum}", MuseumName);
            return new ScraperHealthStatus { IsHealthy = false, MuseumName = MuseumName, ErrorMessage = "Failed to access roster page: " + ex.Message, ResponseTimeMs = stopwatch.ElapsedMilliseconds };
        }
    }

    public async Task<List<PrototypeEquipment>> ScrapeAllEquipmentAsync(CancellationToken cancellationToken = default)
    {
        var equipment = new List<PrototypeEquipment>();
        var html = new HtmlDocument();
        // Unlike the health check, this method has no catch, so download, parse and AI failures
        // all reach the caller.
        html.LoadHtml(await _httpClient.GetStringAsync(RosterUrl, cancellationToken));
        // Uses the body's text when a body element exists, otherwise the whole document's text.
        // HTML entities are then decoded, so "&amp;" becomes "&".
        var text = HtmlEntity.DeEntitize(html.DocumentNode.SelectSingleNode("//body")?.InnerText ?? html.DocumentNode.InnerText);

        foreach (var entry in await _aiParser.ParseRosterWithAiAsync(text, MuseumName, cancellationToken))
        {
            var proto = PrototypeEquipment.Create(IdentificationSystem.Aar, entry.Type);
            // The AAR identification is set only when both railroad and number are non-empty. An
            // entry with a number but no railroad keeps no identification.
            if (!string.IsNullOrEmpty(entry.Railroad) && !string.IsNullOrEmpty(entry.Number))
                proto.SetAarIdentification(entry.Railroad, entry.Number);
            // A year that is not a plain integer, such as "c. 1920", becomes null instead of
            // failing the entry.
            proto.SetEquipmentDetails(entry.Builder, entry.Type, int.TryParse(entry.Year, out var year) ? year : null);
            // Every entry is recorded as "Preserved", with the roster page as its source URL and
            // the model's notes as its history.
            proto.SetMuseumInformation(MuseumName, MuseumLocation, MuseumCountry, "Preserved", RosterUrl, history: entry.Notes);
            equipment.Add(proto);
        }
        _logger.LogInformation("Scraped {Count} equipment from {Museum}", equipment.Count, MuseumName);
        return equipment;
    }
}
