namespace NorraTia.Infrastructure.Services.Integration;

/// <summary>
/// Service for generating deep links to Rail Road Picture Archives (RRPA).
/// </summary>
public class RRPALinkingService : IRRPALinkingService
{
    private const string BaseUrl = "https://www.rrpicturearchives.net";
    private const string MobileBaseUrl = "https://m.rrpicturearchives.net";
    
    /// <summary>
    /// Builds a search URL for a specific reporting mark and road number.
    /// </summary>
    /// <param name="reportingMark">The railroad reporting mark (e.g., "UP", "BNSF")</param>
    /// <param name="roadNumber">The road number (e.g., "4014")</param>
    /// <param name="model">Optional locomotive model/class</param>
    /// <returns>Full URL to RRPA search</returns>
    public string BuildSearchUrl(string reportingMark, string roadNumber, string? model = null)
    {
        if (string.IsNullOrWhiteSpace(reportingMark))
            throw new ArgumentException("Reporting mark is required", nameof(reportingMark));
        if (string.IsNullOrWhiteSpace(roadNumber))
            throw new ArgumentException("Road number is required", nameof(roadNumber));
            
        // Build search query with reporting mark and road number
        var parts = new List<string> { reportingMark.Trim(), roadNumber.Trim() };
        if (!string.IsNullOrWhiteSpace(model))
            parts.Add(model.Trim());
            
        // The whole joined query is escaped once, so the separating spaces become %20. For
        // example, "UP", "4014" gives q=UP%204014.
        var searchQuery = Uri.EscapeDataString(string.Join(" ", parts));
        return $"{BaseUrl}/search?q={searchQuery}";
    }
    
    /// <summary>
    /// Builds a URL to the locomotive roster for a railroad.
    /// </summary>
    /// <param name="railroadCode">The RRPA railroad ID code</param>
    /// <returns>Full URL to locomotive list</returns>
    public string BuildRosterUrl(string railroadCode)
    {
        if (string.IsNullOrWhiteSpace(railroadCode))
            throw new ArgumentException("Railroad code is required", nameof(railroadCode));
            
        // The code is escaped so characters such as & or # cannot end the id parameter early or
        // add new ones.
        var escapedCode = Uri.EscapeDataString(railroadCode.Trim());
        return $"{BaseUrl}/locoList.aspx?id={escapedCode}";
    }
    
    /// <summary>
    /// Builds a URL for a location/yard photo search.
    /// </summary>
    /// <param name="location">The location or yard name</param>
    /// <returns>Full URL to RRPA search</returns>
    public string BuildLocationUrl(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
            throw new ArgumentException("Location is required", nameof(location));
            
        var escapedLocation = Uri.EscapeDataString(location.Trim());
        // Location links use the same search endpoint as BuildSearchUrl, with the trimmed name as
        // the only term.
        return $"{BaseUrl}/search?q={escapedLocation}";
    }
    
    /// <summary>
    /// Validates that a URL is a valid RRPA link.
    /// </summary>
    public bool IsValidRRPAUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
            
        try
        {
            // Relative or malformed strings throw UriFormatException and are reported as invalid
            // instead of propagating.
            var uri = new Uri(url);
            var host = uri.Host.ToLowerInvariant();
            // Only the host is checked, compared without regard to case, so any scheme, port or
            // path on these three hosts is accepted, while other subdomains are not.
            return host == "rrpicturearchives.net" 
                || host == "www.rrpicturearchives.net" 
                || host == "m.rrpicturearchives.net";
        }
        catch (UriFormatException)
        {
            return false;
        }
    }
}
