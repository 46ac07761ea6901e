/*
 * Queries Library and Archives Canada's web search endpoint for JSON and maps each hit into an
 * ArchiveItem with rights, usage, an optional image and collection metadata. SearchAsync builds a
 * paged URL, sets the client's Accept header to JSON, deserializes the body into LacSearchResponse
 * and drops non-commercial or restricted items when asked. GetItemAsync and GetImagesAsync both
 * run through SearchAsync: the first looks for an exact id match among the hits, and the second
 * adds railway terms to the query and collects images up to a limit. Errors become notes on the
 * result, a null item or false.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

/// <summary>
/// Adapter for Library and Archives Canada (LAC)
/// Provides access to Canadian railway historical documents and photographs.
/// Note: LAC uses a legacy web interface; this adapter uses available API endpoints.
/// </summary>
public class LibraryArchivesCanadaAdapter : IArchiveDataSource
{
    /// <summary>
    /// SearchAsync rewrites this client's default Accept header, so the setting stays in place for
    /// every later request made through the same client.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<LibraryArchivesCanadaAdapter> _logger;
    private const string ApiBaseUrl = "https://www.bac-lac.gc.ca/eng/search";
    private const string SearchApiUrl = "https://www.bac-lac.gc.ca/eng/CollectionSearch/Pages/collectionsearch.aspx";

    public string SourceName => "Library and Archives Canada";
    public string SourceUrl => "https://www.bac-lac.gc.ca";
    public ExternalArchiveSource Source => ExternalArchiveSource.LibraryArchivesCanada;
    public ArchiveRegion Region => ArchiveRegion.Canada;
    public bool RequiresApiKey => false;

    public LibraryArchivesCanadaAdapter(
        HttpClient httpClient,
        ILogger<LibraryArchivesCanadaAdapter> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var testUrl = "https://www.bac-lac.gc.ca/eng/Pages/home.aspx";
            // Availability is judged from the site's home page rather than the search endpoint;
            // any success status counts, and exceptions yield false.
            var response = await _httpClient.GetAsync(testUrl, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to verify Library and Archives Canada availability");
            return false;
        }
    }

    public async Task<ArchiveSearchResult> SearchAsync(
        ArchiveSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var result = new ArchiveSearchResult
        {
            Source = Source,
            CurrentPage = request.Page
        };

        try
        {
            var searchUrl = BuildSearchUrl(request);
            _logger.LogDebug("Searching Library and Archives Canada: {Url}", searchUrl);

            // Set Accept header for JSON response
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            // Clearing first keeps repeated searches from piling up duplicate Accept values.
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // GetAsync does not throw on error statuses, hence the explicit status check that
            // follows.
            var response = await _httpClient.GetAsync(searchUrl, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // This early return skips the timing and the info log, so ExecutionTimeMs keeps
                // its default.
                result.Notes = $"LAC API returned {response.StatusCode}";
                return result;
            }

            var jsonStr = await response.Content.ReadAsStringAsync(cancellationToken);
            // Malformed JSON throws here and is reported through the catch.
            var data = JsonSerializer.Deserialize<LacSearchResponse>(jsonStr,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Covers a literal null body as well as a body with no results array.
            if (data?.Results == null)
            {
                result.Notes = "Empty response from LAC";
                return result;
            }

            // The server's total is kept as is, not reduced by the rights filter below.
            result.TotalResults = data.TotalResults;

            foreach (var lacResult in data.Results)
            {
                var item = MapToArchiveItem(lacResult);

                // Filter by rights if requested
                if (request.OnlyPermissiveLicenses &&
                    (item.Usage == ArchiveContentUsage.NonCommercial ||
                     item.Usage == ArchiveContentUsage.Restricted))
                {
                    continue;
                }

                result.Items.Add(item);
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                "LAC search for '{Query}' returned {Count} items ({Total} total) in {Ms}ms",
                request.Query, result.Items.Count, result.TotalResults, result.ExecutionTimeMs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching Library and Archives Canada for '{Query}'", request.Query);
            result.Notes = $"Error: {ex.Message}";
        }

        return result;
    }

    public async Task<ArchiveItem?> GetItemAsync(string externalId, CancellationToken cancellationToken = default)
    {
        try
        {
            var detailUrl = $"https://www.bac-lac.gc.ca/eng/collectionsearch/Pages/record.aspx?app=fonandcol&IdNumber={externalId}";

            // The id is looked up as free-text search and only a hit whose id matches is
            // returned.
            var request = new ArchiveSearchRequest { Query = externalId, Limit = 1 };
            // SearchAsync catches its own errors, so a failed lookup arrives here as an empty item
            // list and yields null. With Limit 1 only the top hit is checked.
            var searchResult = await SearchAsync(request, cancellationToken);
            // Ordinal comparison, so "abc" does not match "ABC".
            return searchResult.Items.FirstOrDefault(i => string.Equals(i.ExternalId, externalId, StringComparison.Ordinal));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting LAC item {Id}", externalId);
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
        // For example, "station" becomes "station (railway OR railroad OR CPR OR CNR OR train)"
        // before BuildSearchUrl escapes it.
        var request = new ArchiveSearchRequest
        {
            Query = $"{query} (railway OR railroad OR CPR OR CNR OR train)",
            Limit = limit,
            OnlyPermissiveLicenses = onlyPermissive,
            RequireImages = true
        };

        var searchResult = await SearchAsync(request, cancellationToken);
        foreach (var item in searchResult.Items)
        {
            foreach (var image in item.Images)
            {
                images.Add(image);
                // This inner break is repeated on the outer loop so collection stops as soon as
                // the limit is reached.
                if (images.Count >= limit) break;
            }
            if (images.Count >= limit) break;
        }

        return images;
    }

    private string BuildSearchUrl(ArchiveSearchRequest request)
    {
        var query = Uri.EscapeDataString(request.Query);
        // LAC takes a 0-based offset, e.g. Page 3 with Limit 20 gives start=40.
        var skip = (request.Page - 1) * request.Limit;

        // LAC web search API (returns JSON with .aspx extension)
        var url = $"https://www.bac-lac.gc.ca/eng/search/Pages/web-api.aspx?q={query}&start={skip}&rows={request.Limit}&format=json";

        // Requiring images or asking for photos both narrow the search to the Photo media type.
        if (request.RequireImages || request.ContentType == ArchiveType.Photo)
            url += "&MediaType=Photo";

        return url;
    }

    private ArchiveItem MapToArchiveItem(LacResult lacResult)
    {
        var rights = DetermineRights(lacResult);
        var usage = ArchiveRightsHelper.DetermineUsage(rights);

        var title = lacResult.Title ?? "Untitled";
        var creator = lacResult.Creator ?? string.Empty;

        // A null Id gives an empty ExternalId, and the fallback SourceUrl then ends with an empty
        // IdNumber.
        var item = new ArchiveItem
        {
            ExternalId = lacResult.Id ?? string.Empty,
            Source = Source,
            Title = title,
            Description = lacResult.Description ?? string.Empty,
            Creator = creator,
            DateCreated = lacResult.Date ?? string.Empty,
            SourceUrl = lacResult.Url ?? $"https://www.bac-lac.gc.ca/eng/collectionsearch/Pages/record.aspx?app=fonandcol&IdNumber={lacResult.Id}",
            Rights = rights,
            RightsUri = lacResult.Rights ?? string.Empty,
            Usage = usage,
            ImportedAt = DateTimeOffset.UtcNow
        };

        // Add image if available
        if (!string.IsNullOrEmpty(lacResult.ThumbnailUrl))
        {
            // An image is added only when a thumbnail exists; FullUrl falls back to the thumbnail
            // when no full image URL is given.
            item.Images.Add(new ArchiveImageReference
            {
                FullUrl = lacResult.ImageUrl ?? lacResult.ThumbnailUrl,
                ThumbnailUrl = lacResult.ThumbnailUrl,
                Caption = title,
                Rights = rights,
                SourceUrl = item.SourceUrl,
                Source = Source
            });
        }

        // Generate attribution
        item.AttributionText = ArchiveRightsHelper.GenerateAttribution(item);

        // Add LAC-specific metadata
        item.Metadata["collection"] = lacResult.Collection ?? string.Empty;
        // Both metadata keys are written for every item, as empty strings when LAC omits them.
        item.Metadata["archivalReference"] = lacResult.ArchivalReference ?? string.Empty;

        return item;
    }

    private ArchiveContentRights DetermineRights(LacResult lacResult)
    {
        // A null rights statement becomes empty, so none of the text checks match and only the
        // date can make the item public domain.
        var rights = lacResult.Rights?.ToLowerInvariant() ?? string.Empty;

        // LAC often has explicit rights statements
        if (rights.Contains("public domain") || rights.Contains("no known copyright"))
            return ArchiveContentRights.PublicDomain;

        if (rights.Contains("crown copyright expired"))
            return ArchiveContentRights.PublicDomain;

        if (rights.Contains("cc0"))
            return ArchiveContentRights.CC0;

        // An Open Government Licence statement is mapped to CCBy.
        if (rights.Contains("open government licence"))
            return ArchiveContentRights.CCBy;

        // Check date - many items before 1974 are public domain
        if (int.TryParse((lacResult.Date ?? string.Empty).Split('-')[0].Trim(), out int year))
        {
            // Canada's copyright generally expires 50/70 years after author's death
            // Plus crown copyright expires 50 years after publication
            if (year < 1974)
                return ArchiveContentRights.PublicDomain;
        }

        // Reached when no statement matched and the year is missing, unparseable or not before
        // 1974. For example, "1950-03" returned PublicDomain above, while "1980" or a null date
        // end up here.
        return ArchiveContentRights.Protected;
    }
}

// Response models
internal class LacSearchResponse
{
    /// <summary>
    /// The explicit names are combined with the case-insensitive options SearchAsync passes; a
    /// missing count deserializes as 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("totalResults")]
    public int TotalResults { get; set; }

    /// <summary>
    /// Null when the JSON has no results array, which SearchAsync reports as an empty response.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("results")]
    public List<LacResult>? Results { get; set; }
}
