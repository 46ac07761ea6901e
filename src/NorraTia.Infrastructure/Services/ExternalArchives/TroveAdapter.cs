/*
 * Searches Trove over HTTP with a configured API key and turns its JSON responses into ArchiveItem
 * objects. BuildSearchUrl composes the query string, SearchAsync and GetItemAsync deserialize into
 * the internal DTOs at the end of the file, and MapToArchiveItem converts each work using
 * DetermineRights and ArchiveRightsHelper for rights, usage and attribution. GetImagesAsync reuses
 * SearchAsync with an image-only request and flattens the images of the returned items. Each
 * network call is preceded by a check that Trove is enabled and has a non-blank API key, and
 * failures are logged and turned into notes, empty lists, false or null rather than thrown.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

/// <summary>
/// Adapter for Trove (National Library of Australia) to conform to IArchiveDataSource interface.
/// Handles Trove's Australia-specific API requirements and newspaper archives.
/// </summary>
public class TroveAdapter : IArchiveDataSource
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Only the Trove section of ExternalArchiveOptions, read once at construction.
    /// </summary>
    private readonly TroveOptions _options;
    private readonly ILogger<TroveAdapter> _logger;

    public string SourceName => "Trove (National Library of Australia)";
    public string SourceUrl => "https://trove.nla.gov.au";
    public ExternalArchiveSource Source => ExternalArchiveSource.Trove;
    public ArchiveRegion Region => ArchiveRegion.Australia;
    public bool RequiresApiKey => true;

    public TroveAdapter(
        HttpClient httpClient,
        IOptions<ExternalArchiveOptions> options,
        ILogger<TroveAdapter> logger)
    {
        _httpClient = httpClient;
        _options = options.Value.Trove;
        _logger = logger;
    }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
        {
            _logger.LogDebug("Trove integration is disabled");
            return false;
        }

        if (string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            _logger.LogWarning("Trove API key is not configured");
            return false;
        }

        // Test with a simple search
        try
        {
            // Sends a one-result test query; any success status means available, while an error
            // status or exception gives false.
            var testUrl = $"{_options.ApiBaseUrl}/result?q=test&n=1&key={_options.ApiKey}&encoding=json";
            var response = await _httpClient.GetAsync(testUrl, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to verify Trove availability");
            return false;
        }
    }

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

        // The same enabled and API key check as IsAvailableAsync, but without the test request.
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            result.Notes = "Trove is not configured";
            return result;
        }

        try
        {
            var url = BuildSearchUrl(request);
            // The API key is embedded in the URL, so every occurrence is masked before logging.
            _logger.LogDebug("Searching Trove: {Url}", url.Replace(_options.ApiKey, "***"));

            var response = await _httpClient.GetFromJsonAsync<TroveSearchResponse>(url, cancellationToken);

            // Categories without records are skipped; a null response or no records at all ends
            // the search with a note and no items.
            var records = response?.Category?.Where(c => c.Records != null).Select(c => c.Records!).ToList();
            if (records == null || records.Count == 0)
            {
                result.Notes = "Empty response from Trove";
                return result;
            }

            // Totals from every category are summed before rights filtering, so TotalResults can
            // be larger than the items returned.
            result.TotalResults = records.Sum(r => r.Total);

            // Map Trove results to ArchiveItems
            foreach (var work in records.SelectMany(r => r.Work ?? new List<TroveWork>()))
            {
                // Each work is mapped before filtering because the filter reads the usage
                // MapToArchiveItem derives; with OnlyPermissiveLicenses set, MetadataOnly and
                // LinkOnly items are left out, so a page may hold fewer than Limit items.
                var item = MapToArchiveItem(work);
                // Apply rights filtering
                if (!request.OnlyPermissiveLicenses || item.Usage is not (ArchiveContentUsage.MetadataOnly
                    or ArchiveContentUsage.LinkOnly))
                {
                    result.Items.Add(item);
                }
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                "Trove search for '{Query}' returned {Count} items ({Total} total) in {Ms}ms",
                request.Query, result.Items.Count, result.TotalResults, result.ExecutionTimeMs);
        }
        catch (Exception ex)
        {
            // Items mapped before the failure stay in the result alongside the error note.
            _logger.LogError(ex, "Error searching Trove for '{Query}'", request.Query);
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
            // Fetches a single work by id with the same extra detail as searches; a missing work,
            // or any error, yields null.
            var url = $"{_options.ApiBaseUrl}/work/{externalId}?key={_options.ApiKey}&encoding=json&include=workVersions,links";
            var response = await _httpClient.GetFromJsonAsync<TroveWorkResponse>(url, cancellationToken);

            if (response?.Work == null)
                return null;

            return MapToArchiveItem(response.Work);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting Trove item {Id}", externalId);
            return null;
        }
    }

    public async Task<List<ArchiveImageReference>> GetImagesAsync(
        string query,
        int limit = 10,
        bool onlyPermissive = true,
        CancellationToken cancellationToken = default)
    {
        // Rail terms are appended to the query, so "bridge" becomes "bridge (railway OR railroad
        // OR train)"; RequireImages makes BuildSearchUrl restrict the search to the picture
        // category.
        var images = new List<ArchiveImageReference>();
        
        // Search specifically for images (newspaper photos, illustrations)
        var request = new ArchiveSearchRequest
        {
            Query = query + " (railway OR railroad OR train)",
            Limit = limit,
            OnlyPermissiveLicenses = onlyPermissive,
            RequireImages = true
        };

        // Disabled or unconfigured Trove, or a failed search, reaches here as a result with no
        // items, so an empty list is returned.
        var result = await SearchAsync(request, cancellationToken);

        foreach (var item in result.Items)
        {
            foreach (var image in item.Images)
            {
                images.Add(image);
                // The inner break stops within one item; the outer check below is also needed so
                // later items add nothing past the limit.
                if (images.Count >= limit) break;
            }
            if (images.Count >= limit) break;
        }

        return images;
    }

    #region Private Helpers - Trove-specific transformations

    /// <summary>
    /// The page becomes a zero-based offset: page 3 with limit 20 gives s=40, page 1 gives s=0.
    /// </summary>
    private string BuildSearchUrl(ArchiveSearchRequest request)
    {
        var encodedQuery = Uri.EscapeDataString(request.Query);
        var offset = (request.Page - 1) * request.Limit;

        // Trove search parameters:
        // q = query
        // n = results per page
        // s = start offset (for pagination)
        // key = API key
        // encoding = json
        // include = workVersions, links (get more details)
        var url = $"{_options.ApiBaseUrl}/result?q={encodedQuery}&n={request.Limit}&s={offset}&key={_options.ApiKey}&encoding=json";

        // RequireImages takes precedence over ContentType; Map and any other type, including none,
        // search every category.
        if (request.RequireImages || request.ContentType == ArchiveType.HistoricalPhoto)
            url += "&category=picture";
        else if (request.ContentType == ArchiveType.Newspaper)
            url += "&category=newspaper";
        else
            url += "&category=all";

        // Include additional details
        url += "&include=workVersions,links";

        return url;
    }

    /// <summary>
    /// Rights are derived first because both usage and the image reference reuse them; missing
    /// title, creator or date fall back to "Untitled" or empty strings.
    /// </summary>
    private ArchiveItem MapToArchiveItem(TroveWork work)
    {
        // Determine rights from the work
        var rights = DetermineRights(work);
        var usage = ArchiveRightsHelper.DetermineUsage(rights);

        var item = new ArchiveItem
        {
            ExternalId = work.Id ?? string.Empty,
            Source = Source,
            Title = work.Title ?? "Untitled",
            Description = work.Snippet ?? work.Abstract ?? string.Empty,
            Creator = work.Contributor?.FirstOrDefault() ?? string.Empty,
            DateCreated = work.Issued ?? string.Empty,
            SourceUrl = work.TroveUrl ?? $"https://trove.nla.gov.au/work/{work.Id}",
            Rights = rights,
            RightsUri = work.Rights?.FirstOrDefault() ?? string.Empty,
            Usage = usage,
            ImportedAt = DateTimeOffset.UtcNow
        };

        // Extract images from identifiers
        var thumbnailUrl = work.Identifier?.FirstOrDefault(i => i.Type == "url" && i.Linktype == "thumbnail")?.Value;
        // Thumbnail and full image come from separate identifier entries, matched by link type
        // thumbnail and fulltext.
        var imageUrl = work.Identifier?.FirstOrDefault(i => i.Type == "url" && i.Linktype == "fulltext")?.Value;

        // One image reference is added when either URL exists, so one of its two URLs may be null;
        // attribution is generated only after this, once the item is fully populated.
        if (!string.IsNullOrEmpty(imageUrl) || !string.IsNullOrEmpty(thumbnailUrl))
        {
            item.Images.Add(new ArchiveImageReference
            {
                FullUrl = imageUrl,
                ThumbnailUrl = thumbnailUrl,
                Caption = item.Title,
                Rights = rights,
                SourceUrl = item.SourceUrl,
                Source = Source
            });
        }

        // Add attribution
        item.AttributionText = ArchiveRightsHelper.GenerateAttribution(item);

        return item;
    }

    /// <summary>
    /// Reads only the first rights entry, lowercased, then falls back to the issued date: an Issued
    /// of exactly "1901" gives PublicDomain, while "1901-05-03" fails int.TryParse and, with no
    /// license text, gives Unknown.
    /// </summary>
    private ArchiveContentRights DetermineRights(TroveWork work)
    {
        var rightsUri = work.Rights?.FirstOrDefault()?.ToLowerInvariant() ?? string.Empty;

        // Check for known open license URIs
        if (rightsUri.Contains("public domain") || rightsUri.Contains("no known copyright"))
            return ArchiveContentRights.PublicDomain;

        if (rightsUri.Contains("cc0") || rightsUri.Contains("zero"))
            return ArchiveContentRights.CC0;

        // Order matters for substring matching: "cc by-nc-sa" must be tested before "cc by-nc",
        // and both before "cc by", or every variant would match the shorter text.
        if (rightsUri.Contains("cc by-sa"))
            return ArchiveContentRights.CCBYSA;
        if (rightsUri.Contains("cc by-nc-sa"))
            return ArchiveContentRights.CCBYNCSA;
        if (rightsUri.Contains("cc by-nc"))
            return ArchiveContentRights.CCBYNC;
        if (rightsUri.Contains("cc by"))
            return ArchiveContentRights.CCBY;

        // Check for year-based public domain rule (pre-1955 typically PD in many countries)
        if (int.TryParse(work.Issued, out var year) && year < 1955)
            return ArchiveContentRights.PublicDomain;

        // Unknown - default to most restrictive
        return ArchiveContentRights.Unknown;
    }

    #endregion
}

#region Trove API Response Models (Private serialization DTOs)

// These models are used only internally for API serialization

internal class TroveSearchResponse
{
    /// <summary>
    /// Top level of a search response: one entry per Trove category searched.
    /// </summary>
    [JsonPropertyName("category")]
    public List<TroveCategory>? Category { get; set; }
}

/// <summary>
/// Code names the category; Records carries its total and works.
/// </summary>
internal class TroveCategory
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("records")]
    public TroveRecords? Records { get; set; }
}

internal class TroveRecords
{
    /// <summary>
    /// Number of matches in this category, summed across categories into TotalResults.
    /// </summary>
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("work")]
    public List<TroveWork>? Work { get; set; }
}

/// <summary>
/// Wrapper for the single-work lookup used by GetItemAsync.
/// </summary>
internal class TroveWorkResponse
{
    [JsonPropertyName("work")]
    public TroveWork? Work { get; set; }
}

/// <summary>
/// One Trove work; list-valued fields such as Contributor and Rights are read by taking their first
/// entry.
/// </summary>
internal class TroveWork
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("snippet")]
    public string? Snippet { get; set; }

    [JsonPropertyName("abstract")]
    public string? Abstract { get; set; }

    [JsonPropertyName("contributor")]
    public List<string>? Contributor { get; set; }

    [JsonPropertyName("issued")]
    public string? Issued { get; set; }

    [JsonPropertyName("troveUrl")]
    public string? TroveUrl { get; set; }

    [JsonPropertyName("rights")]
    public List<string>? Rights { get; set; }

    [JsonPropertyName("identifier")]
    public List<TroveIdentifier>? Identifier { get; set; }
}

#endregion
