namespace NorraTia.Application.Interfaces;

/// <summary>
/// Where an IP address is located, as far as the lookup could tell.
/// </summary>
public class GeoIPResult
{
    public string? City { get; set; }
    public string? Region { get; set; }
    public string? Country { get; set; }

    /// <summary>
    /// The known parts joined from most to least specific, e.g. "Mumbai, Maharashtra, India".
    /// </summary>
    public string ToDisplayString()
        => string.Join(", ", new[] { City, Region, Country }.Where(part => !string.IsNullOrWhiteSpace(part)));
}
