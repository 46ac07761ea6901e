/*
 * Searches Europeana's search API and fetches single records, mapping both into the shared archive
 * item model with rights, usage, attribution and preview images. Every public entry point first
 * checks that the integration is enabled and has a key, and otherwise returns an empty result,
 * null or false. A search request becomes a URL with paging, image, reusability, year and profile
 * parameters. The JSON reply is deserialized into the DTOs at the end of the file and each record
 * is mapped. When permissive licences are requested, items with restricted usage are dropped.
 * Image lookup over-fetches through search and then trims the list to the limit.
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
/// Adapter for Europeana European cultural heritage platform.
/// </summary>
public class EuropeanaAdapter : IArchiveDataSource
{
    private readonly HttpClient _httpClient;
    private readonly EuropeanaOptions _options;
    private readonly ILogger<EuropeanaAdapter> _logger;

    public string SourceName => "Europeana";
    public string SourceUrl => "https://www.europeana.eu";
    public ExternalArchiveSource Source => ExternalArchiveSource.Europeana;
    public ArchiveRegion Region => ArchiveRegion.Europe;
    public bool RequiresApiKey => true;

    /// <summary>
    /// Settings come from the Europeana section of the shared archive options.
    /// </summary>
    public EuropeanaAdapter(
        HttpClient httpClient,
        IOptions<ExternalArchiveOptions> options,
        ILogger<EuropeanaAdapter> logger)
    {
        _httpClient = httpClient;
        _options = options.Value.Europeana;
        _logger = logger;
    }

    /// <summary>
    /// Sends a one-row test query. A disabled or keyless setup, a non-success status, and any
    /// exception, including a cancellation, all give false.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
        {
            _logger.LogDebug("Europeana integration is disabled");
            return false;
        }

        if (string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            _logger.LogWarning("Europeana API key is not configured");
            return false;
        }

        try
        {
            var testUrl = $"{_options.ApiBaseUrl}/search.json?query=test&rows=1&wskey={_options.ApiKey}";
            var response = await _httpClient.GetAsync(testUrl, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to verify Europeana availability");
            return false;
        }
    }

    public async Task<ArchiveSearchResult> SearchAsync(
        ArchiveSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        // ExecutionTimeMs is only set when the request and mapping succeed. The early returns and
        // the error path leave it at its default and record the reason in Notes.
        var stopwatch = Stopwatch.StartNew();
        var result = new ArchiveSearchResult
        {
            Source = Source,
            CurrentPage = request.Page
        };

        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            result.Notes = "Europeana is not configured";
            return result;
        }

        try
        {
            var url = BuildSearchUrl(request);
            // The key travels in the wskey parameter, so it is masked before the URL is logged.
            _logger.LogDebug("Searching Europeana: {Url}", url.Replace(_options.ApiKey, "***"));

            var response = await _httpClient.GetFromJsonAsync<EuropeanaSearchResponse>(url, cancellationToken);

            if (response == null)
            {
                result.Notes = "Empty response from Europeana";
                return result;
            }

            // This is the API's total match count for the query, not the number of items kept on
            // this page after filtering.
            result.TotalResults = response.TotalResults;

            if (response.Items != null)
            {
                foreach (var item in response.Items)
                {
                    var archiveItem = MapToArchiveItem(item);
                    
                    // Filter by rights if requested
                    if (request.OnlyPermissiveLicenses &&
                        (archiveItem.Usage == ArchiveContentUsage.RestrictedUse ||
                        archiveItem.Usage == ArchiveContentUsage.RestrictedByCountry))
                    {
                        continue;
                    }

                    result.Items.Add(archiveItem);
                }
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                "Europeana search for '{Query}' returned {Count} items ({Total} total) in {Ms}ms",
                request.Query,
                result.Items.Count,
                result.TotalResults,
                result.ExecutionTimeMs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching Europeana for '{Query}'", request.Query);
            result.Notes = $"Error: {ex.Message}";
        }

        return result;
    }

    public async Task<ArchiveItem?> GetItemAsync(string externalId, CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.ApiKey))
            return null;

        try
        {
            // The record id is inserted into the path before '.json'. A reply without an object,
            // or any error (logged at error level), gives null, so a missing record and a failed
            // call look the same to callers.
            var url = $"{_options.ApiBaseUrl}/{externalId}.json?wskey={_options.ApiKey}";
            var response = await _httpClient.GetFromJsonAsync<EuropeanaItemResponse>(url, cancellationToken);

            if (response?.Object == null)
                return null;

            return MapToArchiveItem(response.Object);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching Europeana item '{Id}'", externalId);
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
        // Limit is doubled because some items have no preview and some previews fail the usage
        // filter below. For limit 10, the search asks for 20 rows.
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
            // Each image copies its usage from the item. With onlyPermissive, only FreeUse and
            // FreeUseWithAttribution pass, which is a narrower set than the restricted-only filter
            // in SearchAsync.
            images.AddRange(item.Images.Where(img => 
                !onlyPermissive || img.Usage == ArchiveContentUsage.FreeUse ||
                img.Usage == ArchiveContentUsage.FreeUseWithAttribution));

            // The check runs once per item, so one item with many previews can overshoot the
            // limit. Take then trims the list to at most limit entries.
            if (images.Count >= limit)
                break;
        }

        return images.Take(limit).ToList();
    }

    private string BuildSearchUrl(ArchiveSearchRequest request)
    {
        var query = Uri.EscapeDataString(request.Query);
        // Europeana's start is a 1-based result offset. For example, page 3 with Limit 20 gives
        // (3-1)*20+1 = 41. This assumes Page starts at 1.
        var start = (request.Page - 1) * request.Limit + 1;

        var url = $"{_options.ApiBaseUrl}/search.json?query={query}&rows={request.Limit}&start={start}&wskey={_options.ApiKey}";

        // Add image filter
        if (request.RequireImages)
        {
            url += "&qf=TYPE:IMAGE";
        }

        // Add rights filter
        if (request.OnlyPermissiveLicenses)
        {
            // Narrows the search on the server to openly reusable records, before the local usage
            // filter in SearchAsync runs.
            url += "&reusability=open";
        }

        // Add year filter if provided
        if (request.YearFrom.HasValue || request.YearTo.HasValue)
        {
            // A missing bound is filled in. YearTo 1950 alone gives YEAR:[1800 TO 1950], and
            // YearFrom 1900 alone runs up to the current UTC year.
            var from = request.YearFrom ?? 1800;
            var to = request.YearTo ?? DateTime.UtcNow.Year;
            url += $"&qf=YEAR:[{from} TO {to}]";
        }

        // Set profile to rich for metadata fields
        url += "&profile=rich";

        return url;
    }

    private ArchiveItem MapToArchiveItem(EuropeanaItem item)
    {
        // Only the first rights URI is parsed by the shared helper. Its result feeds the item and
        // every image reference, so all previews share the item's rights and usage.
        var rightsUri = item.Rights?.FirstOrDefault();
        var rights = ArchiveRightsHelper.ParseRightsUri(rightsUri);
        var usage = ArchiveRightsHelper.DetermineUsage(rights);

        // Missing description, creator and date stay null here rather than becoming empty strings.
        // Year is parsed separately from the same first year string.
        var archiveItem = new ArchiveItem
        {
            ExternalId = item.Id ?? string.Empty,
            Source = Source,
            Title = item.Title?.FirstOrDefault() ?? "Untitled",
            Description = item.DcDescription?.FirstOrDefault(),
            Creator = item.DcCreator?.FirstOrDefault(),
            DateCreated = item.Year?.FirstOrDefault(),
            Year = ParseYear(item.Year?.FirstOrDefault()),
            ContentType = MapContentType(item.Type),
            SourceUrl = item.Guid ?? "https://www.europeana.eu/item" + item.Id,
            Rights = rights,
            RightsUri = rightsUri,
            Usage = usage,
            DataProvider = item.DataProvider?.FirstOrDefault(),
            Country = item.Country?.FirstOrDefault()
        };

        // Attribution is computed before the images are added, so each image can copy the finished
        // text.
        archiveItem.AttributionText = ArchiveRightsHelper.GenerateAttribution(archiveItem);

        // Add image references from preview
        if (item.EdmPreview != null)
        {
            // Each preview URL becomes its own image. All of them point to the same full-size URL,
            // the first edmIsShownBy entry, which can be null.
            foreach (var preview in item.EdmPreview)
            {
                archiveItem.Images.Add(new ArchiveImageReference
                {
                    Source = Source,
                    ThumbnailUrl = preview,
                    FullUrl = item.EdmIsShownBy?.FirstOrDefault(),
                    Caption = archiveItem.Title,
                    Rights = rights,
                    RightsUri = rightsUri,
                    Usage = usage,
                    SourceUrl = archiveItem.SourceUrl,
                    AttributionText = archiveItem.AttributionText
                });
            }
        }

        // Add subject keywords to metadata
        if (item.DcSubject != null)
        {
            // Up to ten subjects are joined into one comma-separated 'subject' entry, with no
            // separator before the first. For example, 'Rail' and 'Bridges' become 'Rail,
            // Bridges'.
            foreach (var subject in item.DcSubject.Take(10))
            {
                var existing = archiveItem.Metadata.GetValueOrDefault("subject", "");
                archiveItem.Metadata["subject"] = existing + (string.IsNullOrEmpty(existing) ? "" : ", ") + subject;
            }
        }

        return archiveItem;
    }

    private static ArchiveType MapContentType(string? type)
    {
        // The type is compared case-insensitively. A null or unknown type maps to Text, the same
        // as 'TEXT', and '3D' maps to Physical.
        return type?.ToUpperInvariant() switch
        {
            "IMAGE" => ArchiveType.Image,
            "TEXT" => ArchiveType.Text,
            "VIDEO" => ArchiveType.Video,
            "SOUND" => ArchiveType.Audio,
            "3D" => ArchiveType.Physical,
            _ => ArchiveType.Text
        };
    }

    private static int? ParseYear(string? yearString)
    {
        if (string.IsNullOrWhiteSpace(yearString))
            return null;

        // Collects every digit in the string and keeps the first four. 'c. 1885' gives 1885,
        // '1885-1890' gives 1885, and '18th century' gives 18. A string with no digits fails to
        // parse and returns null, and values outside 1700 to the current UTC year, such as that
        // 18, also become null.
        if (int.TryParse(new string(yearString.Where(char.IsDigit).Take(4).ToArray()), out var year))
        {
            return year >= 1700 && year <= DateTime.UtcNow.Year ? year : null;
        }

        return null;
    }
}

#region Europeana API DTOs

/// <summary>
/// SearchAsync reads TotalResults and Items, and a null Items list counts as an empty page.
/// </summary>
internal class EuropeanaSearchResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("totalResults")]
    public int TotalResults { get; set; }

    [JsonPropertyName("items")]
    public List<EuropeanaItem>? Items { get; set; }
}

/// <summary>
/// The record endpoint wraps the item under 'object', and GetItemAsync treats a missing object as
/// not found.
/// </summary>
internal class EuropeanaItemResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("object")]
    public EuropeanaItem? Object { get; set; }
}

/// <summary>
/// Most fields are JSON arrays even when one value is expected, and the mapper takes the first
/// entry of each. Id and Guid are plain strings, and Guid serves as the item's source URL when
/// present.
/// </summary>
internal class EuropeanaItem
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("guid")]
    public string? Guid { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("title")]
    public List<string>? Title { get; set; }

    [JsonPropertyName("dcDescription")]
    public List<string>? DcDescription { get; set; }

    [JsonPropertyName("dcCreator")]
    public List<string>? DcCreator { get; set; }

    [JsonPropertyName("dcSubject")]
    public List<string>? DcSubject { get; set; }

    [JsonPropertyName("year")]
    public List<string>? Year { get; set; }

    [JsonPropertyName("dataProvider")]
    public List<string>? DataProvider { get; set; }

    [JsonPropertyName("country")]
    public List<string>? Country { get; set; }

    [JsonPropertyName("rights")]
    public List<string>? Rights { get; set; }

    [JsonPropertyName("edmPreview")]
    public List<string>? EdmPreview { get; set; }

    [JsonPropertyName("edmIsShownBy")]
    public List<string>? EdmIsShownBy { get; set; }

    [JsonPropertyName("edmIsShownAt")]
    public List<string>? EdmIsShownAt { get; set; }
}

#endregion
