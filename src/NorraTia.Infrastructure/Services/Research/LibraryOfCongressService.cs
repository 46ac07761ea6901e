/*
 * Searches the Library of Congress newspaper, railroad-map and photo collections, reads railroad
 * subject terms from the linked-data authority service, and builds and checks IIIF image links.
 * Every outgoing request first passes the shared ApplyRateLimitAsync gate. Responses are
 * deserialized either into the private response classes or into a raw JsonElement, and each hit is
 * mapped into an LOCItem or an LOCLinkedDataResult. Loosely typed JSON fields are reduced to one
 * string by GetFirstValue. Each public method catches its own exceptions, including cancellation,
 * and hands back a failed result or null instead.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Research;

namespace NorraTia.Infrastructure.Services.Research;

/// <summary>
/// Service for searching Library of Congress digital collections.
/// Uses loc.gov APIs for Chronicling America newspapers, maps, photos, and linked data.
/// </summary>
public class LibraryOfCongressService : ILibraryOfCongressService
{
    /// <summary>
    /// Named client from the factory. The constructor adds a User-Agent header to it, so every
    /// request from this instance carries that header.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<LibraryOfCongressService> _logger;
    /// <summary>
    /// This is static, so one gate is shared by every instance in the process, not one per service
    /// object. A capacity of 1 lets only one caller at a time check and update _lastRequestTime.
    /// </summary>
    private static readonly SemaphoreSlim _rateLimiter = new(1, 1);
    /// <summary>
    /// Written only while the semaphore is held in ApplyRateLimitAsync. Starting at MinValue lets
    /// the first call in the process go through with no delay.
    /// </summary>
    private static DateTime _lastRequestTime = DateTime.MinValue;
    /// <summary>
    /// Minimum gap in milliseconds between two successive passes through ApplyRateLimitAsync.
    /// </summary>
    private const int RateLimitDelayMs = 500;

    // LOC API base URLs
    private const string NewspapersBaseUrl = "https://www.loc.gov/newspapers";
    private const string LocGovBaseUrl = "https://www.loc.gov";
    private const string LinkedDataBaseUrl = "https://id.loc.gov";
    /// <summary>
    /// Image service root used by GetIIIFImageUrlAsync; the identifier, region, size, rotation and
    /// quality segments are appended after it.
    /// </summary>
    private const string IiifBaseUrl = "https://tile.loc.gov/image-services/iiif";

    // Subject heading for railroads
    private const string RailroadSubjectId = "sh85110904"; // Railroads

    public LibraryOfCongressService(
        IHttpClientFactory httpClientFactory,
        ILogger<LibraryOfCongressService> logger)
    {
        _httpClient = httpClientFactory.CreateClient("LibraryOfCongress");
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 (https://rail-research.example; support@rail-research.example)");
        _logger = logger;
    }

    /// <summary>
    /// Search Chronicling America historic newspapers.
    /// Uses: https://www.loc.gov/newspapers/?q={query}&fo=json
    /// </summary>
    public async Task<LOCResearchResult> SearchChroniclingAmericaAsync(
        string query,
        int? startYear = null,
        int? endYear = null,
        int maxResults = 10,
        CancellationToken ct = default)
    {
        // Created before the try so the catch block can mark this same object as failed and return
        // it.
        var result = new LOCResearchResult { Query = query, Source = "chronicling-america" };

        try
        {
            await ApplyRateLimitAsync(ct);

            // Build search URL
            // https://www.loc.gov/newspapers/?q={search}&fo=json
            var queryParams = new List<string>
            {
                $"q={Uri.EscapeDataString(query)}",
                "fo=json",
                $"c={maxResults}"
            };

            // Add date range if specified
            if (startYear.HasValue || endYear.HasValue)
            {
                // A date range is sent only when at least one bound is given, and the missing side
                // is filled in. For example, startYear 1900 with no endYear sends dates=1900/1963.
                // With neither bound, no dates parameter is added.
                var start = startYear ?? 1800;
                var end = endYear ?? 1963;
                queryParams.Add($"dates={start}/{end}");
            }

            var url = $"https://www.loc.gov/newspapers/?{string.Join("&", queryParams)}";
            _logger.LogInformation("Searching LOC Newspapers for '{Query}' (years: {StartYear}-{EndYear})", 
                query, startYear, endYear);

            // This collection's hits and total are read from the nested "content" object. The maps
            // and photo searches read top-level results and pagination instead. A response without
            // that shape leaves Items empty and TotalResults unset, and the result is not marked
            // as failed.
            var response = await _httpClient.GetFromJsonAsync<LocGovSearchResponse>(url, ct);

            if (response?.Content?.Results != null)
            {
                result.TotalResults = response.Content.Total;

                // Take caps the list locally even if the server returns more than the c parameter
                // asked for. A zero or negative maxResults yields no items.
                foreach (var item in response.Content.Results.Take(maxResults))
                {
                    // Missing fields fall back in order: the title becomes "Untitled", the Url
                    // falls back to the id and then to an empty string, and the Date falls back to
                    // the first entry of dates.
                    var locItem = new LOCItem
                    {
                        Title = GetFirstValue(item.Title) ?? "Untitled",
                        Url = item.Url ?? item.Id ?? "",
                        Date = item.Date ?? GetFirstValue(item.Dates),
                        ItemType = "newspaper",
                        Description = GetFirstValue(item.Description)
                    };

                    // Use a longer description as OCR text
                    if (!string.IsNullOrEmpty(locItem.Description) && locItem.Description.Length > 50)
                    {
                        // Descriptions longer than 50 characters are copied into OcrText as well.
                        // Shorter or empty descriptions leave OcrText unset.
                        locItem.OcrText = locItem.Description;
                    }

                    // Get image thumbnail
                    var imageUrl = GetFirstValue(item.ImageUrl);
                    if (!string.IsNullOrEmpty(imageUrl))
                    {
                        locItem.ImageUrl = imageUrl;
                    }

                    result.Items.Add(locItem);
                }
            }

            _logger.LogInformation("LOC Newspapers search returned {Count} of {Total} results",
                result.Items.Count, result.TotalResults);
        }
        catch (Exception ex)
        {
            // The catch also takes OperationCanceledException from ct, so a cancelled search
            // returns a failed result rather than throwing.
            _logger.LogError(ex, "Error searching Chronicling America for '{Query}'", query);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Search LOC Railroad Maps collection (1828-1900).
    /// Uses: https://www.loc.gov/collections/railroad-maps-1828-to-1900/?q={query}&fo=json
    /// </summary>
    public async Task<LOCResearchResult> SearchRailroadMapsAsync(
        string query,
        int maxResults = 5,
        CancellationToken ct = default)
    {
        var result = new LOCResearchResult { Query = query, Source = "maps" };

        try
        {
            await ApplyRateLimitAsync(ct);

            // The Railroad Maps collection
            var url = $"{LocGovBaseUrl}/collections/railroad-maps-1828-to-1900/?q={Uri.EscapeDataString(query)}&fo=json&c={maxResults}";

            _logger.LogInformation("Searching LOC Railroad Maps for '{Query}'", query);

            var response = await _httpClient.GetFromJsonAsync<LocGovSearchResponse>(url, ct);

            if (response?.Results != null)
            {
                // The total comes from pagination when it is present. Otherwise it is the count of
                // the returned list, so 5 hits without pagination report a total of 5.
                result.TotalResults = response.Pagination?.Total ?? response.Results.Count;

                foreach (var item in response.Results.Take(maxResults))
                {
                    var locItem = new LOCItem
                    {
                        Title = GetFirstValue(item.Title) ?? "Untitled Map",
                        Url = item.Url ?? item.Id ?? "",
                        Date = item.Date ?? GetFirstValue(item.Dates),
                        Description = GetFirstValue(item.Description),
                        ItemType = "map"
                    };

                    // Try to get image URL from resources
                    var imageUrl = GetFirstValue(item.ImageUrl);
                    // image_url is accepted only when it contains "http". Otherwise the first
                    // resource with an image field, or with a url containing "jpg" or "tif", is
                    // used, and for that resource the image field wins over url. When no resource
                    // matches, ImageUrl is set to null.
                    if (imageUrl?.Contains("http") == true)
                    {
                        locItem.ImageUrl = imageUrl;
                    }
                    else if (item.Resources?.Any() == true)
                    {
                        var jpegResource = item.Resources.FirstOrDefault(r => 
                            r.Image != null || r.Url?.Contains("jpg") == true || r.Url?.Contains("tif") == true);
                        locItem.ImageUrl = jpegResource?.Image ?? jpegResource?.Url;
                    }

                    // Extract metadata
                    if (item.Contributor != null)
                        locItem.Metadata["contributor"] = string.Join(", ", item.Contributor);
                    // List fields are flattened into one comma-separated metadata string, for
                    // example ["A", "B"] becomes "A, B".
                    if (item.Subject != null)
                        locItem.Metadata["subjects"] = string.Join(", ", item.Subject);
                    // Location is resolved once for the check and again for the stored value; a
                    // location that resolves to empty is not stored.
                    if (!string.IsNullOrEmpty(GetFirstValue(item.Location)))
                        locItem.Metadata["location"] = GetFirstValue(item.Location);

                    result.Items.Add(locItem);
                }
            }

            _logger.LogInformation("LOC Railroad Maps search returned {Count} of {Total} results",
                result.Items.Count, result.TotalResults);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching LOC Railroad Maps for '{Query}'", query);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Search LOC Photo collections.
    /// Uses: https://www.loc.gov/photos/?q={query}&fo=json
    /// </summary>
    public async Task<LOCResearchResult> SearchPhotosAsync(
        string query,
        int maxResults = 10,
        CancellationToken ct = default)
    {
        var result = new LOCResearchResult { Query = query, Source = "photos" };

        try
        {
            await ApplyRateLimitAsync(ct);

            // Add railroad context to the search
            var searchQuery = $"{query} (railroad OR railway OR locomotive OR train)";
            // The caller's query is widened with a boolean clause before escaping. For example,
            // "Union Station" becomes "Union Station (railroad OR railway OR locomotive OR
            // train)". The log line below records only the caller's query.
            var url = $"{LocGovBaseUrl}/photos/?q={Uri.EscapeDataString(searchQuery)}&fo=json&c={maxResults}";

            _logger.LogInformation("Searching LOC Photos for '{Query}'", query);

            var response = await _httpClient.GetFromJsonAsync<LocGovSearchResponse>(url, ct);

            if (response?.Results != null)
            {
                result.TotalResults = response.Pagination?.Total ?? response.Results.Count;

                foreach (var item in response.Results.Take(maxResults))
                {
                    var locItem = new LOCItem
                    {
                        Title = GetFirstValue(item.Title) ?? "Untitled Photo",
                        Url = item.Url ?? item.Id ?? "",
                        Date = item.Date ?? GetFirstValue(item.Dates),
                        Description = GetFirstValue(item.Description),
                        ItemType = "photo"
                    };

                    // Get image URL from various possible locations
                    var imageUrl = GetFirstValue(item.ImageUrl);
                    // Unlike the maps search, any non-empty image_url is taken as is. The fallback
                    // considers only resources with an image field.
                    if (!string.IsNullOrEmpty(imageUrl))
                    {
                        locItem.ImageUrl = imageUrl;
                    }
                    else if (item.Resources?.Any() == true)
                    {
                        var thumbnailResource = item.Resources.FirstOrDefault(r => r.Image != null);
                        locItem.ImageUrl = thumbnailResource?.Image;
                    }

                    // Extract metadata
                    if (item.Contributor != null)
                        locItem.Metadata["photographer"] = string.Join(", ", item.Contributor);
                    if (item.Subject != null)
                        locItem.Metadata["subjects"] = string.Join(", ", item.Subject);
                    if (!string.IsNullOrEmpty(GetFirstValue(item.Location)))
                        locItem.Metadata["location"] = GetFirstValue(item.Location);
                    // Metadata keys differ from the maps search: contributors are stored under
                    // "photographer" here, and format is added.
                    if (item.Format != null)
                        locItem.Metadata["format"] = string.Join(", ", item.Format);

                    result.Items.Add(locItem);
                }
            }

            _logger.LogInformation("LOC Photos search returned {Count} of {Total} results",
                result.Items.Count, result.TotalResults);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching LOC Photos for '{Query}'", query);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Get railroad subject heading terminology from id.loc.gov.
    /// Uses: https://id.loc.gov/authorities/subjects/sh85110904.json (Railroads)
    /// </summary>
    public async Task<LOCLinkedDataResult> GetRailroadTerminologyAsync(CancellationToken ct = default)
    {
        var result = new LOCLinkedDataResult();

        try
        {
            await ApplyRateLimitAsync(ct);

            // Query the Railroads subject heading
            var url = $"{LinkedDataBaseUrl}/authorities/subjects/{RailroadSubjectId}.json";

            _logger.LogInformation("Fetching LOC Linked Data for railroad terminology");

            // Parsed as a raw JsonElement. Only a top-level array is walked, and each element is a
            // node whose label and relation properties are keyed by full MADS property URIs. Any
            // other shape adds nothing and ends in the default terms below.
            var response = await _httpClient.GetFromJsonAsync<JsonElement>(url, ct);

            if (response.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in response.EnumerateArray())
                {
                    // Get authoritative label
                    if (item.TryGetProperty("http://www.loc.gov/mads/rdf/v1#authoritativeLabel", out var labels))
                    {
                        // Each property value must be an array. EnumerateArray on any other kind
                        // throws, which sends control to the catch block with whatever terms were
                        // gathered so far.
                        foreach (var label in labels.EnumerateArray())
                        {
                            if (label.TryGetProperty("@value", out var value))
                            {
                                // A JSON null label is stored as an empty string rather than
                                // skipped.
                                result.PreferredTerms.Add(value.GetString() ?? "");
                            }
                        }
                    }

                    // Get variant labels
                    if (item.TryGetProperty("http://www.loc.gov/mads/rdf/v1#variantLabel", out var variants))
                    {
                        foreach (var variant in variants.EnumerateArray())
                        {
                            if (variant.TryGetProperty("@value", out var value))
                            {
                                result.VariantTerms.Add(value.GetString() ?? "");
                            }
                        }
                    }

                    // Get narrower terms (subtopics)
                    if (item.TryGetProperty("http://www.loc.gov/mads/rdf/v1#hasNarrowerAuthority", out var narrower))
                    {
                        foreach (var n in narrower.EnumerateArray())
                        {
                            if (n.TryGetProperty("@id", out var id))
                            {
                                var idStr = id.GetString() ?? "";
                                // Each narrower or broader id costs one more rate-limited request.
                                // So n related terms add at least n times 500 ms; for example, 20
                                // narrower terms take about 10 seconds or more. Ids whose label
                                // comes back null or empty are left out.
                                var label = await GetLabelForUriAsync(idStr, ct);
                                if (!string.IsNullOrEmpty(label))
                                {
                                    result.NarrowerTerms.Add(label);
                                }
                            }
                        }
                    }

                    // Get broader terms
                    if (item.TryGetProperty("http://www.loc.gov/mads/rdf/v1#hasBroaderAuthority", out var broader))
                    {
                        foreach (var b in broader.EnumerateArray())
                        {
                            if (b.TryGetProperty("@id", out var id))
                            {
                                var idStr = id.GetString() ?? "";
                                var label = await GetLabelForUriAsync(idStr, ct);
                                if (!string.IsNullOrEmpty(label))
                                {
                                    result.BroaderTerms.Add(label);
                                }
                            }
                        }
                    }
                }
            }

            // Add some known synonyms if API didn't return them
            if (result.PreferredTerms.Count == 0)
            {
                // Default terms are used whenever no preferred label was found, even after a
                // successful request. Success is not changed on this path.
                result.PreferredTerms.Add("Railroads");
                result.VariantTerms.AddRange(new[] { "Railways", "Rail transportation", "Railroad transportation", "Rail lines", "Railroad lines", "Rail systems" });
            }

            _logger.LogInformation("LOC Linked Data returned {Preferred} preferred, {Variant} variant, {Narrower} narrower, {Broader} broader terms",
                result.PreferredTerms.Count, result.VariantTerms.Count, result.NarrowerTerms.Count, result.BroaderTerms.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching LOC Linked Data terminology");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            // Return fallback terms
            result.PreferredTerms.Add("Railroads");
            // The failure path adds a shorter default list, appended after any terms collected
            // before the exception.
            result.VariantTerms.AddRange(new[] { "Railways", "Rail transportation" });
        }

        return result;
    }

    /// <summary>
    /// Get IIIF image URL for a LOC resource.
    /// Uses: https://tile.loc.gov/image-services/iiif/{identifier}/full/!{w},{h}/0/default.jpg
    /// </summary>
    public async Task<string?> GetIIIFImageUrlAsync(
        string identifier,
        int maxWidth = 800,
        CancellationToken ct = default)
    {
        try
        {
            // Extract identifier from LOC URL if needed
            var loc_id = identifier;
            // Only strings containing loc.gov are parsed, taking the segment after "resource/".
            // For example, ".../resource/abc.0001/" yields "abc.0001". Without a resource segment,
            // the whole input is used as the identifier.
            if (identifier.Contains("loc.gov"))
            {
                var match = Regex.Match(identifier, @"resource/([^/]+)");
                if (match.Success)
                {
                    loc_id = match.Groups[1].Value;
                }
            }

            // LOC IIIF URL format (tile.loc.gov)
            var iiifUrl = $"{IiifBaseUrl}/{Uri.EscapeDataString(loc_id)}/full/!{maxWidth},{maxWidth}/0/default.jpg";

            // The identifier is escaped as one path segment, so any slash in it becomes %2F. The
            // IIIF size "!w,h" fits the image inside that box while keeping its aspect ratio, so
            // 800 gives at most 800 by 800.
            _logger.LogDebug("Generated IIIF URL for '{Identifier}': {Url}", identifier, iiifUrl);

            // Verify the image exists
            await ApplyRateLimitAsync(ct);
            // A HEAD request checks that the image exists without downloading it. A non-success
            // status returns null, as does any exception.
            var request = new HttpRequestMessage(HttpMethod.Head, iiifUrl);
            var response = await _httpClient.SendAsync(request, ct);

            if (response.IsSuccessStatusCode)
            {
                return iiifUrl;
            }

            _logger.LogWarning("IIIF image not available for '{Identifier}': {StatusCode}", identifier, response.StatusCode);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating IIIF URL for '{Identifier}'", identifier);
            return null;
        }
    }

    // ========== Helper Methods ==========

    private async Task ApplyRateLimitAsync(CancellationToken ct)
    {
        // The delay runs while the semaphore is held, so waiting callers queue and pass one at a
        // time. For example, if the previous pass was at time t and a call arrives at t+200 ms, it
        // waits 300 ms. WaitAsync sits outside the try, so a wait cancelled through ct throws
        // without releasing a slot it never took.
        await _rateLimiter.WaitAsync(ct);
        try
        {
            var timeSinceLastRequest = DateTime.UtcNow - _lastRequestTime;
            if (timeSinceLastRequest.TotalMilliseconds < RateLimitDelayMs)
            {
                await Task.Delay(RateLimitDelayMs - (int)timeSinceLastRequest.TotalMilliseconds, ct);
            }
            // The time is stamped after the delay and before the caller sends its request. So the
            // spacing measures gaps between passes through the gate, not between request
            // completions.
            _lastRequestTime = DateTime.UtcNow;
        }
        finally
        {
            _rateLimiter.Release();
        }
    }

    /// <summary>
    /// Reduces a value that may be a string or an array to one string. Object-typed properties
    /// deserialized by System.Text.Json arrive as JsonElement, so the JSON branch handles API data,
    /// for example ["Map of X", "alt"] gives "Map of X". Other JSON kinds, including an empty
    /// array, fall through to ToString.
    /// </summary>
    private static string? GetFirstValue(object? value)
    {
        if (value == null) return null;
        if (value is string str) return str;
        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.String)
                return element.GetString();
            if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0)
                return element[0].GetString();
        }
        if (value is string[] array && array.Length > 0)
            return array[0];
        if (value is List<string> list && list.Count > 0)
            return list[0];
        return value.ToString();
    }

    /// <summary>
    /// Resolves an authority URI to the first authoritative label found in any node of its JSON
    /// form. Any exception returns null, so GetRailroadTerminologyAsync drops that term.
    /// </summary>
    private async Task<string?> GetLabelForUriAsync(string uri, CancellationToken ct)
    {
        try
        {
            // Fetch the label for the URI
            if (string.IsNullOrEmpty(uri)) return null;

            // ".json" is appended only when it is missing, for example ".../subjects/sh123"
            // becomes ".../subjects/sh123.json".
            var jsonUri = uri.EndsWith(".json") ? uri : $"{uri}.json";
            await ApplyRateLimitAsync(ct);

            var response = await _httpClient.GetFromJsonAsync<JsonElement>(jsonUri, ct);

            if (response.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in response.EnumerateArray())
                {
                    if (item.TryGetProperty("http://www.loc.gov/mads/rdf/v1#authoritativeLabel", out var labels))
                    {
                        foreach (var label in labels.EnumerateArray())
                        {
                            if (label.TryGetProperty("@value", out var value))
                            {
                                return value.GetString();
                            }
                        }
                    }
                }
            }

            // Fallback: extract from URI
            return uri.Split('/').LastOrDefault()?.Replace("sh", "");
        }
        catch
        {
            return null;
        }
    }

    // ========== Response Classes ==========

    private class LocGovSearchResponse
    {
        /// <summary>
        /// Covers both response shapes. The maps and photo searches read top-level results with
        /// pagination, and the newspaper search reads content.results with content.total; whichever
        /// is absent stays null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("results")]
        public List<LocGovItem>? Results { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("content")]
        public LocGovContent? Content { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("pagination")]
        public LocGovPagination? Pagination { get; set; }
    }

    private class LocGovContent
    {
        [System.Text.Json.Serialization.JsonPropertyName("results")]
        public List<LocGovItem>? Results { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("total")]
        public int Total { get; set; }
    }

    private class LocGovPagination
    {
        [System.Text.Json.Serialization.JsonPropertyName("total")]
        public int Total { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("of")]
        public int Of { get; set; }
    }

    private class LocGovItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string? Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("url")]
        public string? Url { get; set; }

        /// <summary>
        /// Title, dates, description, image_url and location are typed as object because they may
        /// hold a string or an array; GetFirstValue turns them into one string.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public object? Title { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("date")]
        public string? Date { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("dates")]
        public object? Dates { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public object? Description { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("image_url")]
        public object? ImageUrl { get; set; }

        /// <summary>
        /// These list fields are joined into comma-separated metadata values by the search methods.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("contributor")]
        public List<string>? Contributor { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("subject")]
        public List<string>? Subject { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("location")]
        public object? Location { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("format")]
        public List<string>? Format { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("resources")]
        public List<LocGovResource>? Resources { get; set; }
    }

    /// <summary>
    /// One entry of an item's resources list. The maps search uses Image or a jpg/tif Url, and the
    /// photo search uses Image only.
    /// </summary>
    private class LocGovResource
    {
        [System.Text.Json.Serialization.JsonPropertyName("url")]
        public string? Url { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("image")]
        public string? Image { get; set; }
    }
}
