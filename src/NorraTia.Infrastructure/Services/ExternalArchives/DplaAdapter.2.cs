/*
 * Queries the DPLA items API and turns its JSON documents into the shared archive item and image
 * models. Each public call first checks that the integration is enabled and has an API key, and
 * when it does not it returns an empty result, null or false without sending a request. A search
 * builds one page URL, deserializes the reply, and maps every doc through rights detection and the
 * mapper. When permissive licences are requested, it then drops non-commercial and reference-only
 * items. Image lookup reuses that search and flattens item images up to a limit.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

/// <summary>
/// Reads its settings from the DPLA section of the shared archive options, and sends every request
/// to an absolute URL built from the configured base URL.
/// </summary>
public class DplaAdapter : IArchiveDataSource
{
    private readonly HttpClient _httpClient;
    private readonly DplaOptions _options;
    private readonly ILogger<DplaAdapter> _logger;

    public string SourceName => "Digital Public Library of America";
    public string SourceUrl => "https://dp.la";
    public ExternalArchiveSource Source => ExternalArchiveSource.DPLA;
    public ArchiveRegion Region => ArchiveRegion.US;
    public bool RequiresApiKey => true;

    public DplaAdapter(
        HttpClient httpClient,
        IOptions<ExternalArchiveOptions> options,
        ILogger<DplaAdapter> logger)
    {
        _httpClient = httpClient;
        _options = options.Value.DPLA;
        _logger = logger;
    }

    /// <summary>
    /// Probes the API with a one-result query. A disabled or keyless setup returns false without
    /// any request. A non-success status also returns false, and so does any exception, including a
    /// cancellation, because the catch takes every exception.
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
            var testUrl = $"{_options.ApiBaseUrl}/items?q=test&page_size=1&api_key={_options.ApiKey}";
            var response = await _httpClient.GetAsync(testUrl, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to verify DPLA availability");
            return false;
        }
    }

    public async Task<ArchiveSearchResult> SearchAsync(ArchiveSearchRequest request, CancellationToken cancellationToken = default)
    {
        // The timing covers URL building, the request, deserialization and mapping.
        // ExecutionTimeMs is only set on the success path, so a search that is not configured,
        // gets an empty reply or fails leaves it at its default and explains why in Notes.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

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
            var queryParams = BuildSearchUrl(request);
            // The API key is part of the URL, so it is masked with *** before logging.
            _logger.LogDebug("Searching DPLA: {Url}", queryParams.Replace(_options.ApiKey, "***"));

            var response = await _httpClient.GetFromJsonAsync<DplaSearchResponse>(queryParams, cancellationToken);

            if (response == null)
            {
                result.Notes = "Empty response from DPLA";
                return result;
            }

            // This is DPLA's overall match count, not the number of items kept, so it can exceed
            // Items.Count, and more so after licence filtering.
            result.TotalResults = response.Count;

            foreach (var doc in response.Docs ?? Enumerable.Empty<DplaDoc>())
            {
                var item = MapToArchiveItem(doc);

                // The filter runs after the page is fetched, so a page of Limit results can come
                // back with fewer items, or none.
                if (request.OnlyPermissiveLicenses &&
                    item.Usage is ArchiveContentUsage.NonCommercial or ArchiveContentUsage.ReferenceOnly)
                {
                    continue;
                }

                result.Items.Add(item);
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

            _logger.LogInformation("DPLA search for '{Query}' returned {Count} items ({Total} total) in {Ms}ms",
                request.Query, result.Items.Count, result.TotalResults, result.ExecutionTimeMs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching DPLA for '{Query}'", request.Query);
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
            // A null response or an empty docs list means not found, and only the first doc is
            // mapped. Any HTTP or JSON error is logged as a warning and also gives null, so
            // callers get the same null for not-found and for failure.
            var url = $"{_options.ApiBaseUrl}/items/{externalId}?api_key={_options.ApiKey}";
            var response = await _httpClient.GetFromJsonAsync<DplaItemResponse>(url, cancellationToken);

            if (response?.Docs == null || response.Docs.Count == 0)
                return null;

            return MapToArchiveItem(response.Docs[0]);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting DPLA item {Id}", externalId);
            return null;
        }
    }

    public async Task<List<ArchiveImageReference>> GetImagesAsync(string query, int limit = 10, bool onlyPermissive = true, CancellationToken cancellationToken = default)
    {
        var images = new List<ArchiveImageReference>();

        // The query is narrowed to rail terms before searching. The limit counts images, but it
        // also sets the page size of the search.
        var request = new ArchiveSearchRequest
        {
            Query = query + " (railway OR railroad OR train)",
            Limit = limit,
            OnlyPermissiveLicenses = onlyPermissive,
            RequireImages = true
        };

        // SearchAsync has already applied the licence filter, so only items that pass it
        // contribute images. The mapper adds at most one image per item, taken from the Object
        // field.
        var result = await SearchAsync(request, cancellationToken);

        foreach (var item in result.Items)
        {
            foreach (var img in item.Images)
            {
                images.Add(img);
                // Both loops stop once the count reaches limit, so for a positive limit the list
                // ends with at most limit entries.
                if (images.Count >= limit)
                    break;
            }
            if (images.Count >= limit)
                break;
        }

        return images;
    }

    private string BuildSearchUrl(ArchiveSearchRequest request)
    {
        var encodedQuery = Uri.EscapeDataString(request.Query);
        // Page goes straight into DPLA's page parameter and Limit into page_size, and only the
        // query text is percent-encoded. For example, the query 'steam engine' with Limit 10 and
        // Page 2 gives items?q=steam%20engine&page_size=10&page=2&api_key=...
        var page = request.Page;

        var url = $"{_options.ApiBaseUrl}/items?q={encodedQuery}&page_size={request.Limit}&page={page}&api_key={_options.ApiKey}";

        // Both conditions add the same image type filter, so an images-only request and a request
        // for the Image content type build the same URL.
        if (request.RequireImages || request.ContentType == ArchiveType.Image)
        {
            url += "&sourceResource.type=image";
        }

        return url;
    }

    private ArchiveItem MapToArchiveItem(DplaDoc doc)
    {
        // Rights come from the first rights string, and the shared helper turns them into the
        // usage level that SearchAsync filters on. Each list-valued source field keeps only its
        // first entry. Missing text becomes empty, or 'Untitled' for the title.
        var rights = DetermineRights(doc);
        var usage = ArchiveRightsHelper.DetermineUsage(rights);

        var item = new ArchiveItem
        {
            ExternalId = doc.Id ?? string.Empty,
            Source = Source,
            Title = doc.SourceResource?.Title?.FirstOrDefault() ?? "Untitled",
            Description = doc.SourceResource?.Description?.FirstOrDefault() ?? string.Empty,
            Creator = doc.SourceResource?.Creator?.FirstOrDefault() ?? string.Empty,
            DateCreated = doc.SourceResource?.Date?.DisplayDate ?? string.Empty,
            SourceUrl = doc.IsShownAt ?? $"https://dp.la/item/{doc.Id}",
            Rights = rights,
            RightsUri = doc.SourceResource?.Rights?.FirstOrDefault() ?? string.Empty,
            Usage = usage,
            ImportedAt = DateTimeOffset.UtcNow
        };

        // The Object URL serves as both the full image and the thumbnail. Items without one get no
        // image and add nothing in GetImagesAsync.
        if (!string.IsNullOrEmpty(doc.Object))
        {
            item.Images.Add(new ArchiveImageReference
            {
                FullUrl = doc.Object,
                ThumbnailUrl = doc.Object,
                Caption = item.Title,
                Rights = rights,
                SourceUrl = item.SourceUrl,
                Source = Source
            });
        }

        // Attribution is generated only after the item is filled, so the helper sees the title,
        // creator and rights.
        item.AttributionText = ArchiveRightsHelper.GenerateAttribution(item);

        // Missing provider details are stored as empty strings, so these three keys are always
        // present.
        item.Metadata["dataProvider"] = doc.DataProvider ?? string.Empty;
        item.Metadata["provider"] = doc.Provider?.Name ?? string.Empty;
        item.Metadata["collection"] = doc.SourceResource?.Collection?.Title ?? string.Empty;

        return item;
    }

    private ArchiveContentRights DetermineRights(DplaDoc doc)
    {
        // Matching is by substring on the lower-cased first rights statement, checked in order, so
        // the earliest match wins.
        var rights = doc.SourceResource?.Rights?.FirstOrDefault()?.ToLowerInvariant() ?? string.Empty;

        if (rights.Contains("public domain") || rights.Contains("no known copyright"))
            return ArchiveContentRights.PublicDomain;

        if (rights.Contains("cc0") || rights.Contains("zero"))
            return ArchiveContentRights.CreativeCommonsZero;

        if (rights.Contains("cc by-sa"))
            return ArchiveContentRights.CreativeCommonsBySa;

        // 'cc by-nc-sa' must be tested before 'cc by-nc', and every CC variant before plain 'cc
        // by', because the longer names contain the shorter ones. For example, 'CC BY-NC-SA 4.0'
        // would otherwise match 'cc by-nc'.
        if (rights.Contains("cc by-nc-sa"))
            return ArchiveContentRights.CreativeCommonsByNcSa;

        if (rights.Contains("cc by-nc"))
            return ArchiveContentRights.CreativeCommonsByNc;

        if (rights.Contains("cc by"))
            return ArchiveContentRights.CreativeCommonsBy;

        // When no statement is recognized, the part of the display date before the first hyphen
        // decides. '1905-1910' parses to 1905, which is below 1929, so the result is PublicDomain.
        // '1935', or 'ca. 1900' (not a plain integer), falls through to Custom.
        var dateStr = doc.SourceResource?.Date?.DisplayDate ?? string.Empty;
        if (int.TryParse(dateStr.Split('-')[0].Trim(), out var year) && year < 1929)
            return ArchiveContentRights.PublicDomain;

        return ArchiveContentRights.Custom;
    }
}

/// <summary>
/// The adapter reads Count and Docs. Start and Limit mirror the paging fields of the reply.
/// </summary>
internal class DplaSearchResponse
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("start")]
    public int Start { get; set; }

    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    [JsonPropertyName("docs")]
    public List<DplaDoc>? Docs { get; set; }
}

/// <summary>
/// Single-item lookups also return a docs array, and GetItemAsync maps its first entry.
/// </summary>
internal class DplaItemResponse
{
    [JsonPropertyName("docs")]
    public List<DplaDoc>? Docs { get; set; }
}
