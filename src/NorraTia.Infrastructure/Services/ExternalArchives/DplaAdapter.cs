/*
 * Connects to the DPLA items API over HttpClient and turns its JSON into the application's archive
 * items and image references. Each lookup first checks that the integration is enabled and has an
 * API key; otherwise it returns false, null, or an empty result with a note. SearchAsync builds
 * the query URL, deserializes the response into the DTOs at the end of the file, and maps each
 * document through MapToArchiveItem, dropping restricted items when permissive licenses are
 * required. GetImagesAsync reuses SearchAsync with a doubled limit, and GetItemAsync fetches and
 * maps one document. Errors are logged and turned into empty results instead of exceptions.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

/// <summary>
/// Adapter for Digital Public Library of America (DPLA).
/// Aggregates metadata from 40+ million items from US libraries, archives, and museums.
/// API Documentation: https://pro.dp.la/developers/api-codex
/// </summary>
public class DplaAdapter : IArchiveDataSource
{
    private readonly HttpClient _httpClient;
    private readonly DplaOptions _options;
    private readonly ILogger<DplaAdapter> _logger;

    public string SourceName => "Digital Public Library of America";
    public string SourceUrl => "https://dp.la";
    public ExternalArchiveSource Source => ExternalArchiveSource.DPLA;
    public ArchiveRegion Region => ArchiveRegion.NorthAmerica;
    public bool RequiresApiKey => true;

    public DplaAdapter(
        HttpClient httpClient,
        IOptions<ExternalArchiveOptions> options,
        ILogger<DplaAdapter> logger)
    {
        _httpClient = httpClient;
        // Only the DPLA section of the archive options is kept.
        _options = options.Value.DPLA;
        _logger = logger;
    }

    /// <summary>
    /// Sends no request when the integration is disabled or has no key. Otherwise it sends one
    /// small search and treats any 2xx status as available. A 404 gets its own warning, and any
    /// thrown exception is logged and reported as unavailable.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
        {
            _logger.LogDebug("DPLA integration is disabled");
            return false;
        }

        if (string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            _logger.LogWarning("DPLA API key is not configured");
            return false;
        }

        try
        {
            // DPLA v2 API has stricter rate limits, so use a minimal test request
            var testUrl = $"{_options.ApiBaseUrl}/items?q=train&api_key={_options.ApiKey}";
            var response = await _httpClient.GetAsync(testUrl, cancellationToken);
            
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogWarning("DPLA API endpoint returned 404. Check API configuration.");
                return false;
            }
            
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning(httpEx, "HTTP error verifying DPLA availability");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error verifying DPLA availability");
            return false;
        }
    }

    public async Task<ArchiveSearchResult> SearchAsync(
        ArchiveSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // CurrentPage echoes the requested page even when the search fails, so callers always get
        // a result object back.
        var result = new ArchiveSearchResult
        {
            Source = Source,
            CurrentPage = request.Page
        };

        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            result.Notes = "DPLA is not configured";
            return result;
        }

        try
        {
            var url = BuildSearchUrl(request);
            // The key is masked in the log by replacing its text wherever it appears in the URL.
            _logger.LogDebug("Searching DPLA: {Url}", url.Replace(_options.ApiKey, "***"));

            // GetFromJsonAsync throws on a non-success status or malformed JSON, and both cases
            // end in the catch below with the exception message in Notes.
            var response = await _httpClient.GetFromJsonAsync<DplaSearchResponse>(url, cancellationToken);

            if (response == null)
            {
                result.Notes = "Empty response from DPLA";
                return result;
            }

            // TotalResults is the count reported by DPLA before the rights filter runs, so it can
            // exceed the number of items returned.
            result.TotalResults = response.Count;

            if (response.Docs != null)
            {
                foreach (var doc in response.Docs)
                {
                    // Mapping has to come first because usage is derived from the parsed rights
                    // URI. Only the two restricted usages are dropped; every other usage value is
                    // kept.
                    var item = MapToArchiveItem(doc);
                    
                    // Filter by rights if requested
                    if (request.OnlyPermissiveLicenses &&
                        (item.Usage == ArchiveContentUsage.RestrictedUse ||
                        item.Usage == ArchiveContentUsage.RestrictedByCountry))
                    {
                        continue;
                    }

                    result.Items.Add(item);
                }
            }

            stopwatch.Stop();
            // ExecutionTimeMs is set only here, so a failed search keeps its default.
            result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                "DPLA search for '{Query}' returned {Count} items ({Total} total) in {Ms}ms",
                request.Query,
                result.Items.Count,
                result.TotalResults,
                result.ExecutionTimeMs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching DPLA for '{Query}'", request.Query);
            result.Notes = $"Error: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Returns null when the integration is disabled, has no key, gets a response without a
    /// document, or hits any error; the caller sees the same value in all four cases.
    /// </summary>
    public async Task<ArchiveItem?> GetItemAsync(string externalId, CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.ApiKey))
            return null;

        try
        {
            var url = $"{_options.ApiBaseUrl}/items/{externalId}?api_key={_options.ApiKey}";
            var response = await _httpClient.GetFromJsonAsync<DplaItemResponse>(url, cancellationToken);

            if (response?.Doc == null)
                return null;

            return MapToArchiveItem(response.Doc);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching DPLA item '{Id}'", externalId);
            return null;
        }
    }

    public async Task<List<ArchiveImageReference>> GetImagesAsync(
        string query,
        int limit = 10,
        bool onlyPermissive = true,
        CancellationToken cancellationToken = default)
    {
        var images = new List<ArchiveImageReference>();
        // Asks for twice the wanted count because the rights filter and items without an object
        // URL can leave fewer images than items. For example, limit 10 requests a page of 20.
        var request = new ArchiveSearchRequest
        {
            Query = query,
            Limit = limit * 2,
            RequireImages = true,
            OnlyPermissiveLicenses = onlyPermissive
        };

        var result = await SearchAsync(request, cancellationToken);

        foreach (var item in result.Items)
        {
            // With onlyPermissive set, an image is kept only for free use or free use with
            // attribution. This is stricter than the search filter, which removes only the
            // restricted usages.
            images.AddRange(item.Images.Where(img => 
                !onlyPermissive || img.Usage == ArchiveContentUsage.FreeUse ||
                img.Usage == ArchiveContentUsage.FreeUseWithAttribution));

            // Stops as soon as enough images are gathered; the final Take trims any overshoot from
            // the last item.
            if (images.Count >= limit)
                break;
        }

        return images.Take(limit).ToList();
    }

    /// <summary>
    /// For example, query "steam engine", page 2, limit 20, images required, YearFrom 1900 gives
    /// items?q=steam%20engine&amp;page_start=2&amp;page_size=20&amp;api_key=…&amp;type=image&amp;dateAfter=1900&amp;dateBefore=
    /// followed by the current year.
    /// </summary>
    private string BuildSearchUrl(ArchiveSearchRequest request)
    {
        var query = Uri.EscapeDataString(request.Query);
        
        // Build URL with API v2 pagination parameters
        var url = $"{_options.ApiBaseUrl}/items?q={query}";
        url += $"&page_start={request.Page}&page_size={request.Limit}";
        url += $"&api_key={_options.ApiKey}";

        // Add image filter (use type field instead of hasMedia)
        if (request.RequireImages)
        {
            url += "&type=image";
        }

        // Add year filter if provided - use dateAfter/dateBefore params in v2
        if (request.YearFrom.HasValue || request.YearTo.HasValue)
        {
            // When only one bound is given, the other defaults to 1800 or to the current UTC year,
            // so both date parameters are always sent together.
            var from = request.YearFrom ?? 1800;
            var to = request.YearTo ?? DateTime.UtcNow.Year;
            url += $"&dateAfter={from}&dateBefore={to}";
        }

        return url;
    }

    /// <summary>
    /// Takes the first value of each multi-valued field and falls back to "Untitled" and an item
    /// URL built from the document id when title or landing page are missing. Rights come from the
    /// first rights URI, and usage and license text are derived from them. Attribution is generated
    /// from a temporary item holding only title, creator, source and data provider, so its title
    /// can be null where Title shows "Untitled".
    /// </summary>
    private ArchiveItem MapToArchiveItem(DplaDoc doc)
    {
        var sourceResource = doc.SourceResource;
        var rightsUri = sourceResource?.Rights?.FirstOrDefault(); // In DPLA, rights are typically already URIs
        var rights = ArchiveRightsHelper.ParseRightsUri(rightsUri);
        var usage = ArchiveRightsHelper.DetermineUsage(rights);

        var item = new ArchiveItem
        {
            ExternalId = doc.Id ?? string.Empty,
            Source = Source,
            Title = sourceResource?.Title?.FirstOrDefault() ?? "Untitled",
            Description = sourceResource?.Description?.FirstOrDefault(),
            Creator = sourceResource?.Creator?.FirstOrDefault(),
            DateCreated = sourceResource?.Date?.DisplayDate,
            Year = ParseYear(sourceResource?.Date?.Begin),
            ContentType = MapContentType(sourceResource?.Type),
            SourceUrl = doc.IsShownAt ?? $"https://dp.la/item/{doc.Id}",
            Rights = rights,
            RightsUri = rightsUri,
            Usage = usage,
            DataProvider = doc.DataProvider ?? doc.Provider?.Name,
            Institution = doc.Provider?.Name,
            Collection = sourceResource?.Collection?.Title,
            AttributionText = ArchiveRightsHelper.GenerateAttribution(new ArchiveItem
            {
                Title = sourceResource?.Title?.FirstOrDefault(),
                Creator = sourceResource?.Creator?.FirstOrDefault(),
                Source = Source,
                DataProvider = doc.DataProvider
            }),
            License = ArchiveRightsHelper.GenerateLicenseDescription(rights)
        };

        // Add image references
        if (!string.IsNullOrEmpty(doc.Object))
        {
            // At most one image reference is created, with the object URL used as both thumbnail
            // and full size. It copies the item's rights, usage, source URL and attribution.
            item.Images.Add(new ArchiveImageReference
            {
                Source = Source,
                ThumbnailUrl = doc.Object,
                FullUrl = doc.Object,
                Caption = item.Title,
                Rights = rights,
                RightsUri = rightsUri,
                Usage = usage,
                SourceUrl = item.SourceUrl,
                AttributionText = item.AttributionText
            });
        }

        // Add subject keywords
        if (sourceResource?.Description != null)
        {
            // Stores up to the first three description entries, joined with spaces, under the
            // description key.
            item.Metadata["description"] = string.Join(" ", sourceResource.Description.Take(3));
        }

        return item;
    }

    /// <summary>
    /// Only the first type is examined, lower-cased, and the first matching arm wins, so the order
    /// matters. For example, "moving image" maps to Video because the video arm is checked before
    /// the image arm, and "newspaper text" maps to Text before the newspaper arm is reached.
    /// </summary>
    private static ArchiveType MapContentType(List<string>? types)
    {
        if (types == null || types.Count == 0)
            return ArchiveType.Other;

        var primaryType = types[0].ToLowerInvariant();
        return primaryType switch
        {
            var t when t.Contains("video") || t.Contains("moving") => ArchiveType.Video,
            var t when t.Contains("image") || t.Contains("photograph") || t.Contains("picture") => ArchiveType.Image,
            var t when t.Contains("text") || t.Contains("document") || t.Contains("manuscript") => ArchiveType.Text,
            var t when t.Contains("sound") || t.Contains("audio") => ArchiveType.Audio,
            var t when t.Contains("physical") || t.Contains("object") || t.Contains("3d") => ArchiveType.Physical,
            var t when t.Contains("newspaper") || t.Contains("periodical") => ArchiveType.Newspaper,
            var t when t.Contains("book") || t.Contains("volume") => ArchiveType.Book,
            _ => ArchiveType.Other
        };
    }

    /// <summary>
    /// Takes the first four digits found anywhere in the string and accepts them only as a year
    /// from 1700 to the current year. For example, "ca. 1890-1900" gives 1890, while "12/05/1890"
    /// yields 1205 and returns null; fewer digits, such as "950", also return null.
    /// </summary>
    private static int? ParseYear(string? yearString)
    {
        if (string.IsNullOrWhiteSpace(yearString))
            return null;

        if (int.TryParse(new string(yearString.Where(char.IsDigit).Take(4).ToArray()), out var year))
        {
            return year >= 1700 && year <= DateTime.UtcNow.Year ? year : null;
        }

        return null;
    }
}

#region DPLA API DTOs

/// <summary>
/// Count and Docs map the count and docs fields of a search response. Docs is nullable, so a
/// response without documents deserializes with Docs set to null.
/// </summary>
internal class DplaSearchResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("docs")]
    public List<DplaDoc>? Docs { get; set; }
}

/// <summary>
/// A single-item lookup returns its document under the doc field, and the adapter treats a missing
/// doc as not found.
/// </summary>
internal class DplaItemResponse
{
    [JsonPropertyName("doc")]
    public DplaDoc? Doc { get; set; }
}

/// <summary>
/// IsShownAt becomes the item's SourceUrl, and Object becomes the URL for both thumbnail and full
/// image.
/// </summary>
internal class DplaDoc
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("sourceResource")]
    public DplaSourceResource? SourceResource { get; set; }

    [JsonPropertyName("dataProvider")]
    public string? DataProvider { get; set; }

    [JsonPropertyName("provider")]
    public DplaProvider? Provider { get; set; }

    [JsonPropertyName("isShownAt")]
    public string? IsShownAt { get; set; }

    [JsonPropertyName("object")]
    public string? Object { get; set; }
}

internal class DplaSourceResource
{
    [JsonPropertyName("title")]
    public List<string>? Title { get; set; }

    [JsonPropertyName("description")]
    public List<string>? Description { get; set; }

    [JsonPropertyName("creator")]
    public List<string>? Creator { get; set; }

    [JsonPropertyName("date")]
    public DplaDate? Date { get; set; }

    [JsonPropertyName("rights")]
    public List<string>? Rights { get; set; }

    [JsonPropertyName("type")]
    public List<string>? Type { get; set; }

    [JsonPropertyName("collection")]
    public DplaCollection? Collection { get; set; }
}

/// <summary>
/// Begin feeds the year parsing and DisplayDate is copied as is; End is not read by the mapper.
/// </summary>
internal class DplaDate
{
    [JsonPropertyName("displayDate")]
    public string? DisplayDate { get; set; }

    [JsonPropertyName("begin")]
    public string? Begin { get; set; }

    [JsonPropertyName("end")]
    public string? End { get; set; }
}

internal class DplaProvider
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("@id")]
    public string? Id { get; set; }
}

internal class DplaCollection
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }
}

#endregion
