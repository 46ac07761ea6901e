using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingestor for RRPA (Rail Road Picture Archives) - Complete prototype photos
/// Free web scraping of authentic full-color prototype photographs
/// </summary>
public class RrpaPrototypeIngestor : IProductDataIngestor
{
    /// <summary>
    /// The factory creates a fresh client per call, so the timeout and User-Agent set in
    /// FetchDataAsync never leak into other consumers.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RrpaPrototypeIngestor> _logger;
    private readonly RrpaSettings _settings;

    public string SourceName => "RRPA-Prototypes";
    public DataSourceType SourceType => DataSourceType.Scraping;

    public RrpaPrototypeIngestor(
        IHttpClientFactory httpClientFactory,
        ILogger<RrpaPrototypeIngestor> logger,
        IOptions<RrpaSettings> settings)
    {
        // All three dependencies are checked here, so the rest of the class can use them without
        // null checks.
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _settings = settings?.Value ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Fetch prototype photos from RRPA for a locomotive
    /// Context.Query should be an AAR Standard Reporting Mark (e.g., "BNSF 5551", "UP 8013")
    /// </summary>
    public async Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching prototype photos from RRPA for query: {Query}", context.Query);

            // Build search URL for locomotive
            // RRPA locomotive landing page: /locoList.aspx?id=BNSF&q=5551
            // Or railroad listing: /railroad.aspx?id=BNSF
            var searchUrl = BuildSearchUrl(context.Query ?? "");

            // Timeout must be set before the first request is sent on this client, otherwise
            // HttpClient throws.
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);
            httpClient.DefaultRequestHeaders.Add("User-Agent", _settings.UserAgent);

            // An empty or whitespace query fetches the archive home page itself, so the batch may
            // hold a page that is not a result list.
            var response = await httpClient.GetAsync(searchUrl, cancellationToken);
            // A non-success status becomes HttpRequestException here and then
            // InvalidOperationException below, so callers see one exception type for HTTP
            // failures.
            response.EnsureSuccessStatusCode();

            var htmlContent = await response.Content.ReadAsStringAsync(cancellationToken);
            
            // Count results by looking for records info
            var recordCount = CountResultsInHtml(htmlContent);

            _logger.LogInformation("Fetched {Count} prototype photo results from RRPA", recordCount);

            // The raw HTML travels in the Json field; NormalizeAsync parses it as HTML, not JSON.
            return new RawDataBatch
            {
                SourceName = SourceName,
                Json = htmlContent,
                RecordCount = recordCount,
                FetchedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, string>
                {
                    { "SearchUrl", searchUrl },
                    { "Query", context.Query ?? "" },
                    { "BaseUrl", _settings.BaseUrl }
                }
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching from RRPA");
            throw new InvalidOperationException($"Failed to fetch from RRPA: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching from RRPA");
            // Cancellation and every other non-HTTP error are rethrown unchanged after logging.
            throw;
        }
    }

    /// <summary>
    /// Normalize HTML from RRPA into product records
    /// </summary>
    public async Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Normalizing {Count} records from RRPA", rawData.RecordCount);

            var results = new List<ProductDataRecord>();

            // Empty content yields an empty list rather than an exception.
            if (string.IsNullOrEmpty(rawData.Json))
            {
                _logger.LogWarning("No HTML content to parse from RRPA");
                return results;
            }

            // Parse HTML using HtmlAgilityPack
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(rawData.Json);

            // Extract locomotive/product information from HTML
            // RRPA uses various selectors - we adapt to what's available
            var productNodes = htmlDoc.DocumentNode.SelectNodes("//div[contains(@class, 'photo')]") ??
                              htmlDoc.DocumentNode.SelectNodes("//div[contains(@class, 'result')]") ??
                              htmlDoc.DocumentNode.SelectNodes("//a[contains(@href, 'showPicture')]");

            // SelectNodes returns null, not an empty collection, when nothing matches, so both
            // cases must be checked.
            if (productNodes == null || !productNodes.Any())
            {
                _logger.LogWarning("No photo results found in RRPA HTML - selectors may need adjustment");
                return results;
            }

            // Convert nodes to product records
            foreach (var node in productNodes.Take(20)) // Limit to 20 results per page
            {
                try
                {
                    var record = ParsePhotoNode(node);
                    if (record != null)
                    {
                        results.Add(record);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse individual RRPA photo node");
                    // Continue processing other nodes
                }
            }

            _logger.LogInformation("Successfully normalized {Count} RRPA prototype records", results.Count);
            // The work is synchronous; Task.FromResult only fits the async interface.
            return await Task.FromResult(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error normalizing RRPA data");
            throw;
        }
    }

    /// <summary>
    /// Check if RRPA is healthy/accessible
    /// </summary>
    public async Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // This client gets no timeout or User-Agent, so the health check can behave
            // differently from a real fetch against the same host.
            var httpClient = _httpClientFactory.CreateClient();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var response = await httpClient.GetAsync(_settings.BaseUrl, cancellationToken);
            sw.Stop();

            // Any non-success status is reported as unhealthy with its code rather than thrown.
            return new IngestionHealthStatus
            {
                IsHealthy = response.IsSuccessStatusCode,
                SourceName = SourceName,
                ResponseTimeMs = sw.ElapsedMilliseconds,
                LastSuccessfulFetch = response.IsSuccessStatusCode ? DateTime.UtcNow : null,
                ErrorMessage = response.IsSuccessStatusCode ? null : $"HTTP {response.StatusCode}",
                CheckedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RRPA health check failed");
            // ResponseTimeMs is 0 on failure, so a zero time does not mean an instant response.
            return new IngestionHealthStatus
            {
                IsHealthy = false,
                SourceName = SourceName,
                ResponseTimeMs = 0,
                ErrorMessage = ex.Message,
                CheckedAt = DateTime.UtcNow
            };
        }
    }

    // ============================================================================
    // PRIVATE HELPER METHODS
    // ============================================================================

    /// <summary>
    /// Build search URL from query
    /// Query should be AAR Standard Reporting Mark like "BNSF 5551", "UP 8013", etc.
    /// RRPA links use: /locoList.aspx?id=BNSF&q=5551
    /// </summary>
    private string BuildSearchUrl(string query)
    {
        // Blank input returns the base URL with no path or query.
        if (string.IsNullOrWhiteSpace(query))
        {
            return _settings.BaseUrl;
        }

        // Query format: "BNSF 5551" (reporting mark + roadnumber)
        // RRPA uses: /locoList.aspx?id=BNSF&q=5551
        var parts = System.Text.RegularExpressions.Regex.Match(
            query.Trim(),
            @"^([A-Z]{2,4})(?:\s+(\d+))?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // The pattern takes 2 to 4 letters, optionally followed by digits: "bnsf 5551" gives
        // id=BNSF&q=5551, "UP" gives id=UP, and "Union Pacific" falls through to the railroad
        // page.
        if (parts.Success)
        {
            var mark = parts.Groups[1].Value.ToUpper();
            var number = parts.Groups[2].Success ? parts.Groups[2].Value : null;

            if (!string.IsNullOrEmpty(number))
            {
                // Specific locomotive: locoList.aspx?id=BNSF&q=5551
                return $"{_settings.BaseUrl}/locoList.aspx?id={mark}&q={number}";
            }
            else
            {
                // All locomotives for reporting mark: locoList.aspx?id=BNSF
                return $"{_settings.BaseUrl}/locoList.aspx?id={mark}";
            }
        }

        // Fallback: search by railroad name
        var encodedQuery = Uri.EscapeDataString(query.Trim().ToUpper());
        // The fallback upper-cases and escapes the whole query, so "union pacific" becomes
        // id=UNION%20PACIFIC.
        return $"{_settings.BaseUrl}/Railroad.aspx?id={encodedQuery}";
    }

    /// <summary>
    /// Attempt to count results from HTML
    /// </summary>
    private int CountResultsInHtml(string html)
    {
        // Any failure while counting returns 0; the count only feeds logging and RecordCount and
        // never stops the fetch.
        try
        {
            // Look for record count indicators in HTML
            var patterns = new[]
            {
                @"(\d{1,3}(?:,\d{3})*)\s*</a>\s*</td>",  // Plain number with comma separator
                @"Locomotives.*?(\d{1,3}(?:,\d{3})*)",  // "Locomotives: 123" pattern
                @"(\d+)\s+photos?", // "123 photos" pattern
            };

            // The first pattern that matches wins, even if a later one is more accurate; "1,234"
            // parses as 1234 once the commas are removed.
            foreach (var pattern in patterns)
            {
                var match = System.Text.RegularExpressions.Regex.Match(html, pattern, 
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // A number too large for int fails TryParse and the next pattern is tried.
                if (match.Success && int.TryParse(match.Groups[1].Value.Replace(",", ""), out var count))
                {
                    return count;
                }
            }

            // If no count found, count photo elements as estimate
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(html);
            var photoElements = htmlDoc.DocumentNode.SelectNodes("//a[contains(@href, 'LocoPicture.aspx')]");
            // The fallback counts detail links across the whole page, not the nodes NormalizeAsync
            // will parse.
            return photoElements?.Count ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Parse individual photo/result node from HTML
    /// </summary>
    private ProductDataRecord? ParsePhotoNode(HtmlNode node)
    {
        try
        {
            // RRPA photo detail links are like: LocoPicture.aspx?id=XXXXX
            // Example: <a href="LocoPicture.aspx?id=10622955">...

            // Extract the locomotive ID from the link
            var locoLink = (node.SelectSingleNode(".//a[contains(@href, 'LocoPicture.aspx')]") ??
                           node.SelectSingleNode(".//a[contains(@href, 'locoPicture.aspx')]"))?.Attributes["href"]?.Value;

            // When the node is itself an anchor matched by the showPicture selector, its own href
            // is used instead.
            if (locoLink == null)
            {
                locoLink = node.Attributes["href"]?.Value; // Try the node itself if it's an anchor
            }

            var locoId = ExtractLocoId(locoLink);
            // A record without a numeric id is dropped, since ExternalId and SourceUrl both depend
            // on it.
            if (string.IsNullOrEmpty(locoId))
            {
                _logger.LogWarning("Could not extract LocoPicture ID from link: {Link}", locoLink);
                return null;
            }

            // Extract image URL (try multiple selectors)
            var imageUrl = ExtractImageUrl(node);
            // Records without an image are dropped, so every returned record carries an ImageUrl.
            if (string.IsNullOrEmpty(imageUrl))
            {
                _logger.LogDebug("No image found for LocoPicture ID {LocoId}, skipping record", locoId);
                return null;
            }

            // Extract locomotive info from node text if available (often not in basic locoList view)
            var locoInfo = ExtractLocoInfo(node);

            // ManufacturerName gets the reporting mark, and ProductName is empty when no mark was
            // found in the text.
            return new ProductDataRecord
            {
                // External ID = RRPA LocoPicture ID (e.g., "10622955")
                ExternalId = locoId,
                SourceSystem = SourceName,
                SourceType = DataSourceType.Scraping,
                
                // Product info (road number may not be in basic view, use ID reference)
                ManufacturerName = locoInfo.Manufacturer,
                ProductName = locoInfo.FullName + (locoInfo.Model != null ? $" ({locoInfo.Model})" : ""),
                ImageUrl = imageUrl,
                
                // Source tracking - link to RRPA locomotive detail page
                SourceUrl = BuildLocoPageUrl(locoId), // Returns LocoPicture.aspx?id={locoId}
                FetchedAt = DateTime.UtcNow,
                CompletenessScore = CalculateCompleteness(locoInfo.Manufacturer, locoInfo.FullName, imageUrl)
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse RRPA locomotive node");
            return null;
        }
    }

    /// <summary>
    /// Extract RRPA LocoPicture ID from link URL (e.g., LocoPicture.aspx?id=10622955)
    /// </summary>
    private string? ExtractLocoId(string? locoLink)
    {
        if (string.IsNullOrEmpty(locoLink))
            return null;

        // Parse id=VALUE from URL
        // RRPA LocoPicture.aspx uses ?id=LOCOID format (e.g., ?id=10622955)
        var match = System.Text.RegularExpressions.Regex.Match(
            locoLink,
            @"[?&]id=(\d+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Only digits are taken, so "?id=10622955&x=1" yields "10622955" and a non-numeric id
        // yields null.
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Extract image URL from photo element
    /// </summary>
    private string? ExtractImageUrl(HtmlNode node)
    {
        // The image selectors are tried from most to least specific, so a thumbnail wins over any
        // other image in the node.
        var imgNode = node.SelectSingleNode(".//img[contains(@src, 'thumb')]") ??
                     node.SelectSingleNode(".//img[contains(@src, 'photo')]") ??
                     node.SelectSingleNode(".//img");

        if (imgNode != null)
        {
            var imgSrc = imgNode.Attributes["src"]?.Value;
            if (!string.IsNullOrEmpty(imgSrc))
            {
                // Make absolute URL if needed
                if (imgSrc.StartsWith("//"))
                {
                    return new Uri(_settings.BaseUrl).Scheme + ":" + imgSrc;
                }
                if (imgSrc.StartsWith("/"))
                {
                    return _settings.BaseUrl + imgSrc;
                }
                if (!Uri.TryCreate(imgSrc, UriKind.Absolute, out _))
                {
                    return _settings.BaseUrl + "/" + imgSrc;
                }
                return imgSrc;
            }
        }

        return null;
    }

    /// <summary>
    /// Extract locomotive/product information from photo element
    /// </summary>
    private (string? Manufacturer, string? RoadNumber, string? Model, string? FullName) ExtractLocoInfo(HtmlNode node)
    {
        var text = node.InnerText?.Trim() ?? "";
        var title = node.Attributes["title"]?.Value ?? "";
        var altText = node.SelectSingleNode(".//a[contains(@href, 'LocoPicture')]")?.InnerText?.Trim() ?? "";

        // Node text, title and link text are joined, so the first "MARK 1234" found in any of them
        // wins, in that order.
        var combined = $"{text} {title} {altText}";

        // Reporting mark pattern: "MARK NUMBER" (e.g., "BNSF 5551")
        var markMatch = System.Text.RegularExpressions.Regex.Match(combined, @"([A-Z&]{2,6})\s+(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        string? reportingMark = null;
        string? number = null;
        string? fullName = null;
        
        if (markMatch.Success)
        {
            reportingMark = markMatch.Groups[1].Value.ToUpper();
            number = markMatch.Groups[2].Value;
            fullName = reportingMark + " " + number;
        }

        // Model designation pattern (e.g., "Model: SD70ACe" or "(ES44AC)")
        var modelMatch = System.Text.RegularExpressions.Regex.Match(combined, @"Model[:\s]+([A-Z0-9\-]+)|[\(\[]([A-Z0-9\-]+)[\)\]]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        string? model = null;
        
        if (modelMatch.Success)
        {
            // Group 1 is "Model: X" and group 2 is "(X)" or "[X]"; only one of them succeeds per
            // match.
            model = modelMatch.Groups[1].Success ? modelMatch.Groups[1].Value : modelMatch.Groups[2].Value;
        }

        // The tuple order is Manufacturer, RoadNumber, Model, FullName, and the reporting mark
        // goes into the Manufacturer slot.
        return (reportingMark, number, model, fullName);
    }

    /// <summary>
    /// Build locomotive page URL from RRPA LocoPicture ID
    /// Links to RRPA website for viewing the locomotive
    /// </summary>
    private string BuildLocoPageUrl(string locoId)
    {
        // RRPA locomotive picture page - links to the captured photo
        return $"{_settings.BaseUrl}/LocoPicture.aspx?id={locoId}";
    }

    /// <summary>
    /// Calculate completeness score (0-100) based on what we captured
    /// </summary>
    private int CalculateCompleteness(string? reportingMark, string? fullName, string? imageUrl)
    {
        // Parts sum to 100: 30 + 40 + 30.
        int score = 0;

        // Reporting mark present (30 points max)
        if (!string.IsNullOrEmpty(reportingMark)) score += 30;

        // Full name with road number present (40 points max)
        if (!string.IsNullOrEmpty(fullName)) score += 40;

        // Image URL found (30 points max)
        if (!string.IsNullOrEmpty(imageUrl)) score += 30;

        return score;
    }
}
