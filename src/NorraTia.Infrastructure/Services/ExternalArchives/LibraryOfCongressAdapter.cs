/*
 * Answers archive searches for the Library of Congress by delegating to an injected service and
 * converting its LOCItem results into ArchiveItem and ArchiveImageReference objects. SearchAsync
 * picks up to three collections (photos, railroad maps, newspapers) from the request's content
 * type, maps each batch with MapLOCItems, and merges them with dated items ranked first.
 * MapLOCItems relies on ExtractIdFromUrl, ParseYear and GenerateAttribution to fill each item's
 * id, year and attribution text. IsAvailableAsync, SearchAsync and GetImagesAsync first check the
 * LibraryOfCongress Enabled flag and return false, a note or an empty list when it is off.
 * LacResult at the end is a plain JSON data shape with nullable properties.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces.Research;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

/// <summary>
/// Adapter for Library of Congress to conform to IArchiveDataSource interface.
/// Wraps LibraryOfCongressService instead of duplicating API calls.
/// </summary>
public class LibraryOfCongressAdapter : IArchiveDataSource
{
    private readonly ILibraryOfCongressService _locService;
    /// <summary>
    /// Holds the whole options object taken once at construction; only its LibraryOfCongress
    /// section is read here.
    /// </summary>
    private readonly ExternalArchiveOptions _options;
    private readonly ILogger<LibraryOfCongressAdapter> _logger;

    public string SourceName => "Library of Congress";
    public string SourceUrl => "https://www.loc.gov";
    public ExternalArchiveSource Source => ExternalArchiveSource.LibraryOfCongress;
    public ArchiveRegion Region => ArchiveRegion.NorthAmerica;
    public bool RequiresApiKey => false;

    public LibraryOfCongressAdapter(
        ILibraryOfCongressService locService,
        IOptions<ExternalArchiveOptions> options,
        ILogger<LibraryOfCongressAdapter> logger)
    {
        _locService = locService;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.LibraryOfCongress.Enabled)
        {
            _logger.LogDebug("Library of Congress integration is disabled");
            return false;
        }

        // LOC doesn't require API key, so just check if enabled
        return true;
    }

    /// <summary>
    /// Runs the chosen collection searches one after another, not in parallel, and reports failures
    /// through Notes instead of throwing.
    /// </summary>
    public async Task<ArchiveSearchResult> SearchAsync(
        ArchiveSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new ArchiveSearchResult
        {
            Source = Source,
            CurrentPage = request.Page
        };

        // A disabled source yields an empty result with a note rather than an exception, so
        // callers can merge it with other sources unchanged.
        if (!_options.LibraryOfCongress.Enabled)
        {
            result.Notes = "Library of Congress is disabled";
            return result;
        }

        try
        {
            var allItems = new List<ArchiveItem>();

            // The service takes no page, so each collection is asked for every item up to the end of
            // request.Page, and its items on the earlier pages are skipped.
            var throughPage = request.Page * request.Limit;
            // For page 2 with limit 10, throughPage is 20 and earlierPages is 10, so each
            // collection returns up to 20 items and keeps only the 11th to 20th; on page 1 nothing
            // is skipped.
            var earlierPages = (request.Page - 1) * request.Limit;

            // Search different collections based on content type
            if (request.ContentType == null || request.ContentType == ArchiveType.HistoricalPhoto)
            {
                var photoResults = await _locService.SearchPhotosAsync(
                    request.Query,
                    throughPage,
                    cancellationToken);

                // An unsuccessful service response is dropped without a note, so that collection
                // adds neither items nor totals.
                if (photoResults.Success)
                {
                    allItems.AddRange(MapLOCItems(photoResults.Items, ArchiveType.HistoricalPhoto).Skip(earlierPages));
                    // TotalResults is the sum of the separate collection totals, so it can exceed
                    // what any one collection holds.
                    result.TotalResults += photoResults.TotalResults;
                }
            }

            if (request.ContentType == null || request.ContentType == ArchiveType.Map)
            {
                var mapResults = await _locService.SearchRailroadMapsAsync(
                    request.Query,
                    throughPage,
                    cancellationToken);

                if (mapResults.Success)
                {
                    allItems.AddRange(MapLOCItems(mapResults.Items, ArchiveType.Map).Skip(earlierPages));
                    result.TotalResults += mapResults.TotalResults;
                }
            }

            // Only the newspaper search receives YearFrom and YearTo; the photo and map searches
            // ignore the year range.
            if (request.ContentType == null || request.ContentType == ArchiveType.Newspaper)
            {
                // Chronicling America for historical news
                var newsResults = await _locService.SearchChroniclingAmericaAsync(
                    request.Query,
                    request.YearFrom,
                    request.YearTo,
                    throughPage,
                    cancellationToken);

                if (newsResults.Success)
                {
                    allItems.AddRange(MapLOCItems(newsResults.Items, ArchiveType.Newspaper).Skip(earlierPages));
                    result.TotalResults += newsResults.TotalResults;
                }
            }

            // Sort by date (if available) and take top results
            result.Items = allItems
                .OrderByDescending(i => i.Year.HasValue) // Items with dates first
                .ThenByDescending(i => i.Year)
                .Take(request.Limit)
                .ToList();

            // By this point dated items come first, newest year first, undated ones keep their
            // merged order because LINQ ordering is stable, and Take has cut up to three
            // collections' worth back to one page; timing stops here so it covers every call and
            // the sort.
            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                "LOC search for '{Query}' returned {Count} items ({Total} total) in {Ms}ms",
                request.Query, result.Items.Count, result.TotalResults, result.ExecutionTimeMs);
        }
        catch (Exception ex)
        {
            // On an exception Items is not assigned here, while TotalResults may already include
            // totals from collections searched before the failure.
            _logger.LogError(ex, "Error searching Library of Congress for '{Query}'", request.Query);
            result.Notes = $"Error: {ex.Message}";
        }

        return result;
    }

    public async Task<ArchiveItem?> GetItemAsync(string externalId, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("GetItemAsync not fully implemented for LOC - returning null for {Id}", externalId);
        return null;
    }

    public async Task<List<ArchiveImageReference>> GetImagesAsync(
        string query,
        int limit = 10,
        bool onlyPermissive = true,
        CancellationToken cancellationToken = default)
    {
        var images = new List<ArchiveImageReference>();

        if (!_options.LibraryOfCongress.Enabled)
            return images;

        try
        {
            // Search photos specifically for images
            var results = await _locService.SearchPhotosAsync(query, limit, cancellationToken);

            if (results.Success)
            {
                // Only limit photos are requested and those without ImageUrl are skipped, so fewer
                // than limit images can come back.
                foreach (var item in results.Items.Where(i => !string.IsNullOrEmpty(i.ImageUrl)))
                {
                    images.Add(new ArchiveImageReference
                    {
                        Source = Source,
                        ThumbnailUrl = item.ImageUrl,
                        FullUrl = item.ImageUrl,
                        Caption = item.Title,
                        Rights = ArchiveContentRights.PublicDomain, // LOC default
                        Usage = ArchiveContentUsage.FullImport,
                        SourceUrl = item.Url,
                        AttributionText = GenerateAttribution(item)
                    });

                    // Stops once limit images are collected.
                    if (images.Count >= limit)
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; the images gathered so far, possibly none, are
            // returned.
            _logger.LogError(ex, "Error fetching LOC images for '{Query}'", query);
        }

        return images;
    }

    /// <summary>
    /// Converts one collection's items, tagging all of them with the given content type; Creator
    /// takes the photographer metadata value, else the contributor, else null, the same precedence
    /// GenerateAttribution uses.
    /// </summary>
    private List<ArchiveItem> MapLOCItems(List<LOCItem> items, ArchiveType contentType)
    {
        return items.Select(item => new ArchiveItem
        {
            Source = Source,
            ExternalId = ExtractIdFromUrl(item.Url),
            Title = item.Title,
            Description = item.Description,
            Creator = item.Metadata.GetValueOrDefault("photographer")
                      ?? item.Metadata.GetValueOrDefault("contributor"),
            DateCreated = item.Date,
            Year = ParseYear(item.Date),
            ContentType = contentType,
            SourceUrl = item.Url,
            Rights = ArchiveContentRights.PublicDomain,
            RightsUri = "http://rightsstatements.org/vocab/NKC/1.0/",
            Usage = ArchiveContentUsage.FullImport,
            AttributionText = GenerateAttribution(item),
            DataProvider = "Library of Congress",
            Country = "United States", // Most LOC content is US
            Images = string.IsNullOrEmpty(item.ImageUrl)
                ? new List<ArchiveImageReference>()
                : new List<ArchiveImageReference>
                {
                    new()
                    {
                        // Both thumbnail and full URL take the single ImageUrl; an item with no
                        // ImageUrl gets an empty Images list instead of null.
                        Source = Source,
                        ThumbnailUrl = item.ImageUrl,
                        FullUrl = item.ImageUrl,
                        Caption = item.Title,
                        Rights = ArchiveContentRights.PublicDomain,
                        Usage = ArchiveContentUsage.FullImport,
                        SourceUrl = item.Url,
                        AttributionText = GenerateAttribution(item)
                    }
                },
            Metadata = item.Metadata
        }).ToList();
    }

    /// <summary>
    /// Takes the last path segment as the id; an empty URL yields a fresh random GUID, so such an
    /// item's id differs on every search.
    /// </summary>
    private static string ExtractIdFromUrl(string url)
    {
        // LOC URLs are like: https://www.loc.gov/item/2012123456/
        if (string.IsNullOrEmpty(url))
            return Guid.NewGuid().ToString();

        // Trimming the trailing slash first matters: for a path ending in "/item/12345/" splitting
        // without it would give an empty last segment instead of "12345".
        var parts = url.TrimEnd('/').Split('/');
        return parts.Length > 0 ? parts[^1] : url;
    }

    private static int? ParseYear(string? dateString)
    {
        if (string.IsNullOrWhiteSpace(dateString))
            return null;

        // Try to extract first 4-digit year
        var match = Regex.Match(dateString, @"\d{4}");
        // Takes the first run of four digits and accepts it only between 1700 and the current UTC
        // year: "c. 1890-1900" gives 1890, while "1234" or a future year gives null.
        if (match.Success && int.TryParse(match.Value, out var year) && year >= 1700 && year <= DateTime.UtcNow.Year)
            return year;

        return null;
    }

    /// <summary>
    /// Builds a pipe-separated credit line; title "Depot" with photographer "Smith" gives "Depot"
    /// in quotes, then "by Smith", "Library of Congress" and "Public Domain", with empty title or
    /// creator parts left out.
    /// </summary>
    private static string GenerateAttribution(LOCItem item)
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(item.Title))
            parts.Add($"\"{item.Title}\"");

        if (item.Metadata.TryGetValue("photographer", out var photographer) && !string.IsNullOrEmpty(photographer))
            parts.Add($"by {photographer}");
        else if (item.Metadata.TryGetValue("contributor", out var contributor) && !string.IsNullOrEmpty(contributor))
            parts.Add($"by {contributor}");

        parts.Add("Library of Congress");
        parts.Add("Public Domain"); // LOC typically provides without copyright restrictions

        return string.Join(" | ", parts);
    }
}

#region API Response Models (Serialization DTOs)

/// <summary>
/// Property names map onto the camelCase JSON keys named in the attributes; every property is
/// nullable, so a missing key leaves null.
/// </summary>
internal class LacResult
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("creator")]
    public string? Creator { get; set; }

    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("thumbnailUrl")]
    public string? ThumbnailUrl { get; set; }

    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("rights")]
    public string? Rights { get; set; }

    [JsonPropertyName("collection")]
    public string? Collection { get; set; }

    [JsonPropertyName("archivalReference")]
    public string? ArchivalReference { get; set; }

    [JsonPropertyName("mediaType")]
    public string? MediaType { get; set; }
}

#endregion
