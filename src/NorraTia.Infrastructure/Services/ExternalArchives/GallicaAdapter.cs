/*
 * Searches the Gallica digital library through its SRU endpoint and turns each Dublin Core record
 * in the XML reply into an ArchiveItem. SearchAsync builds a CQL query URL, parses the reply with
 * LINQ to XML, reads the total count and passes every record through MapToArchiveItem. That
 * mapping derives an ARK id, page, thumbnail and IIIF links, and a rights value taken from the
 * rights text or, failing that, the year. GetItemAsync reuses the mapping for a single identifier
 * lookup, and GetImagesAsync runs a search and flattens the items' images up to a limit. Failures
 * are logged and come back as false, a null item, or a result carrying an error note.
 */
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

/// <summary>
/// Adapter for Gallica (Bibliothèque nationale de France) - Paris & France
/// Provides excellent public domain content under "Domaine public" license.
/// Uses SRU (Search/Retrieve via URL) API with Dublin Core XML output.
/// </summary>
public class GallicaAdapter : IArchiveDataSource
{
    /// <summary>
    /// Supplied by the caller and only used here, never disposed.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<GallicaAdapter> _logger;
    /// <summary>
    /// Exposed as SourceUrl; the item, thumbnail and IIIF links in MapToArchiveItem write the same
    /// host inline rather than reading this constant.
    /// </summary>
    private const string ApiBaseUrl = "https://gallica.bnf.fr";
    private const string SruBaseUrl = "https://gallica.bnf.fr/SRU";

    public string SourceName => "Gallica (Bibliothèque nationale de France)";
    public string SourceUrl => ApiBaseUrl;
    public ExternalArchiveSource Source => ExternalArchiveSource.Gallica;
    public ArchiveRegion Region => ArchiveRegion.Paris;
    public bool RequiresApiKey => false; // Gallica uses public SRU API
    
    public GallicaAdapter(HttpClient httpClient, ILogger<GallicaAdapter> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }
    
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Test with a simple query
            string testUrl = $"{SruBaseUrl}?operation=searchRetrieve&version=1.2&query=dc.title%20any%20test&maximumRecords=1";
            // Any success status counts as available and the body is never read; a network error,
            // timeout or cancellation lands in the catch and yields false.
            var response = await _httpClient.GetAsync(testUrl, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to verify Gallica availability");
            return false;
        }
    }
    
    public async Task<ArchiveSearchResult> SearchAsync(
        ArchiveSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        // The stopwatch is read only on the success path, so ExecutionTimeMs keeps its default
        // when the catch runs.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var result = new ArchiveSearchResult { Source = Source, CurrentPage = request.Page };
        
        try
        {
            string searchUrl = BuildSearchUrl(request);
            _logger.LogDebug("Searching Gallica: {Url}", searchUrl);

            // GetStringAsync throws on a non-success status, so HTTP errors reach the catch and
            // surface only through Notes.
            var response = await _httpClient.GetStringAsync(searchUrl, cancellationToken);
            var doc = XDocument.Parse(response);

            // The SRW envelope, the OAI-DC container and the DC fields each live in their own
            // namespace; a lookup with the wrong one silently finds nothing.
            XNamespace ns = "http://www.loc.gov/zing/srw/";
            XNamespace dc = "http://purl.org/dc/elements/1.1/";
            XNamespace oai = "http://www.openarchives.org/OAI/2.0/oai_dc/";

            // Get total results
            var numRecords = doc.Descendants(ns + "numberOfRecords").FirstOrDefault()?.Value;
            // A missing or non-numeric count leaves TotalResults at its default.
            if (int.TryParse(numRecords, out int total)) result.TotalResults = total;

            foreach (var record in doc.Descendants(ns + "record"))
            {
                // A record with no recordData or no oai_dc element inside it is skipped rather
                // than mapped.
                var dcRecord = record.Descendants(ns + "recordData").FirstOrDefault()
                    ?.Descendants(oai + "dc").FirstOrDefault();
                if (dcRecord == null) continue;

                var item = MapToArchiveItem(dcRecord, dc);
                // TotalResults stays the server's count, so a filtered page can hold fewer items
                // than Limit while the total still counts the dropped ones.
                if (request.OnlyPermissiveLicenses && 
                    (item.Usage == ArchiveContentUsage.NonCommercial || 
                     item.Usage == ArchiveContentUsage.Restricted)) continue;

                result.Items.Add(item);
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;
            _logger.LogInformation(
                "Gallica search for '{Query}' returned {Count} items ({Total} total) in {Ms}ms",
                request.Query, result.Items.Count, result.TotalResults, result.ExecutionTimeMs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching Gallica for '{Query}'", request.Query);
            // Items added before the exception stay in the result, so a failure partway through
            // still returns those records along with the note.
            result.Notes = $"Error: {ex.Message}";
        }
        return result;
    }

    public async Task<ArchiveItem?> GetItemAsync(string externalId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The identifier is percent-escaped and wrapped in quotes as one CQL term, and only
            // one record is requested.
            string detailUrl = $"{SruBaseUrl}?operation=searchRetrieve&version=1.2&query=dc.identifier%20all%20\"{Uri.EscapeDataString(externalId)}\"&maximumRecords=1";
            var response = await _httpClient.GetStringAsync(detailUrl, cancellationToken);
            var doc = XDocument.Parse(response);

            XNamespace ns = "http://www.loc.gov/zing/srw/";
            XNamespace dc = "http://purl.org/dc/elements/1.1/";
            XNamespace oai = "http://www.openarchives.org/OAI/2.0/oai_dc/";

            // Unlike SearchAsync, this goes straight from the record to its oai_dc element without
            // passing through recordData.
            var record = doc.Descendants(ns + "record").FirstOrDefault()
                ?.Descendants(oai + "dc").FirstOrDefault();
            return record != null ? MapToArchiveItem(record, dc) : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting Gallica item {Id}", externalId);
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
        // Page is left at the request's default. Each mapped item carries at most one image, so
        // fewer than limit images come back when records lack an image type or are filtered out.
        var request = new ArchiveSearchRequest
        {
            Query = query,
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
                // This break only leaves the inner loop; the check below repeats it to stop the
                // outer one.
                if (images.Count >= limit) break;
            }
            if (images.Count >= limit) break;
        }
        
        return images;
    }
    
    private string BuildSearchUrl(ArchiveSearchRequest request)
    {
        var query = Uri.EscapeDataString(request.Query);
        // Converts the 1-based page into SRU's 1-based record offset, e.g. Page 3 with Limit 20
        // gives (3-1)*20+1 = 41.
        var startRecord = (request.Page - 1) * request.Limit + 1; // SRU uses 1-based

        // Gallica SRU supports CQL queries
        var cql = $"dc.title all \"{request.Query}\" or dc.subject all \"{request.Query}\"";
        // Requiring images or asking for photos appends a dc.type condition to the title/subject
        // query.
        if (request.RequireImages || request.ContentType == ArchiveType.Photo)
            cql += " and dc.type all \"image\"";

        // The whole CQL string is escaped once here, quotes and spaces included.
        return $"{SruBaseUrl}?operation=searchRetrieve&version=1.2&query={Uri.EscapeDataString(cql)}&startRecord={startRecord}&maximumRecords={request.Limit}";
    }

    private ArchiveItem MapToArchiveItem(XElement dcRecord, XNamespace dc)
    {
        // Only the first of any repeated DC element is used; a missing title becomes "Untitled"
        // and other missing fields become empty strings.
        var identifier = dcRecord.Elements(dc + "identifier")
            .FirstOrDefault()?.Value ?? string.Empty;
        var title = dcRecord.Elements(dc + "title")
            .FirstOrDefault()?.Value ?? "Untitled";
        var creator = dcRecord.Elements(dc + "creator")
            .FirstOrDefault()?.Value ?? string.Empty;
        var date = dcRecord.Elements(dc + "date")
            .FirstOrDefault()?.Value ?? string.Empty;
        var description = dcRecord.Elements(dc + "description")
            .FirstOrDefault()?.Value ?? string.Empty;
        var rights = dcRecord.Elements(dc + "rights")
            .FirstOrDefault()?.Value ?? string.Empty;
        var type = dcRecord.Elements(dc + "type")
            .FirstOrDefault()?.Value ?? string.Empty;

        // Extract ARK ID from identifier
        var arkId = ExtractArkId(identifier);
        // Without an ARK the raw identifier serves as the page link, and no thumbnail or IIIF
        // manifest is produced.
        var sourceUrl = !string.IsNullOrEmpty(arkId) ? $"https://gallica.bnf.fr/{arkId}" : identifier;
        var thumbnailUrl = !string.IsNullOrEmpty(arkId) ? $"https://gallica.bnf.fr/{arkId}/thumbnail" : null;
        var iiifManifest = !string.IsNullOrEmpty(arkId) ? $"https://gallica.bnf.fr/iiif/{arkId}/manifest.json" : null;

        // The rights string also goes into RightsUri below unchanged, whatever text it holds.
        var archiveRights = DetermineRights(rights, date);
        var usage = ArchiveRightsHelper.DetermineUsage(archiveRights);

        // ExternalId prefers the extracted ARK and falls back to the full identifier.
        var item = new ArchiveItem
        {
            ExternalId = arkId ?? identifier,
            Source = Source,
            Title = title,
            Description = description,
            Creator = creator,
            DateCreated = date,
            SourceUrl = sourceUrl,
            Rights = archiveRights,
            RightsUri = rights,
            Usage = usage,
            ImportedAt = DateTimeOffset.UtcNow
        };

        // Store IIIF manifest for later use
        if (!string.IsNullOrEmpty(iiifManifest))
            item.Metadata["iiifManifest"] = iiifManifest;

        // Add image if thumbnail available
        if (!string.IsNullOrEmpty(thumbnailUrl) && type.Contains("image", StringComparison.OrdinalIgnoreCase))
        {
            // Reached only when an ARK was found and dc:type contains "image" in any case, so
            // FullUrl always takes the high-resolution ARK form.
            item.Images.Add(new ArchiveImageReference
            {
                FullUrl = !string.IsNullOrEmpty(arkId) ? $"https://gallica.bnf.fr/{arkId}/f1.highres" : thumbnailUrl,
                ThumbnailUrl = thumbnailUrl,
                Caption = title,
                Rights = archiveRights,
                SourceUrl = item.SourceUrl,
                Source = Source
            });
        }

        // Generate attribution
        item.AttributionText = ArchiveRightsHelper.GenerateAttribution(item);

        return item;
    }

    private string? ExtractArkId(string identifier)
    {
        // Null or empty yields null, which MapToArchiveItem treats as having no ARK.
        if (string.IsNullOrEmpty(identifier)) return null;

        // Gallica identifiers: https://gallica.bnf.fr/arkXXXXXXXXX
        if (identifier.Contains("ark:/12148/"))
        {
            // Cuts from the start of the ARK prefix up to the next slash after its 11 characters,
            // or to the end. For example, ".../ark:/12148/abc123/f1.item" gives
            // "ark:/12148/abc123".
            var arkStart = identifier.IndexOf("ark:/12148/");
            var arkEnd = identifier.IndexOf('/', arkStart + 11);
            if (arkEnd < 0) arkEnd = identifier.Length;
            return identifier.Substring(arkStart, arkEnd - arkStart);
        }

        // Just return the last path segment if it looks like an ARK
        if (identifier.StartsWith("http"))
        {
            // A malformed http identifier makes this constructor throw; the exception reaches the
            // catch in SearchAsync or GetItemAsync.
            var uri = new Uri(identifier);
            var lastSegment = uri.AbsolutePath.TrimStart('/');
            if (lastSegment.StartsWith("ark:/12148/") ||
                lastSegment.Contains("/ark:/12148/"))
                return lastSegment;
        }

        // Identifiers that match neither form yield null.
        return null;
    }

    private ArchiveContentRights DetermineRights(string rights, string date)
    {
        // Matching is by lowercase substring and the first hit wins, so the order of checks
        // decides the result.
        var rightsLower = rights.ToLowerInvariant();

        // Gallica's "Domaine public" = public domain
        if (rightsLower.Contains("domaine public") ||
            rightsLower.Contains("public domain"))
            return ArchiveContentRights.PublicDomain;

        // CC0 (rare but exists)
        if (rightsLower.Contains("cc0"))
            return ArchiveContentRights.CC0;

        // Creative Commons variants
        if (rightsLower.Contains("cc by-sa"))
            return ArchiveContentRights.CCBySa;

        // "cc by" is a substring of "cc by-sa" and "cc by-nc", which is why the plain form is
        // tested only after both.
        if (rightsLower.Contains("cc by-nc"))
            return ArchiveContentRights.CCByNc;

        if (rightsLower.Contains("cc by"))
            return ArchiveContentRights.CCBy;

        // Check date-based determination
        if (int.TryParse(date.Split('-')[0].Trim(), out int year))
        {
            // Most Gallica material before 1954 is public domain in France
            if (year < 1954)
                return ArchiveContentRights.PublicDomain;
        }

        // Reached when no rights text matched and the year is missing, unparseable or not before
        // 1954. For example, "1890-05-12" splits to "1890" and returned PublicDomain above, while
        // "1960" or "vers 1900" end up here.
        return ArchiveContentRights.Protected;
    }
}
