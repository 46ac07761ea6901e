namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for geolocating IP addresses to reveal visitor locations.
/// Used for analytics and visitor insights without compromising privacy.
/// </summary>
public interface IGeoIPService
{
    /// <summary>
    /// Looks up geographic location information from an IP address.
    /// </summary>
    /// <param name="ipAddress">IPv4 address to look up (null = returns null)</param>
    /// <returns>Geographic information, or null if lookup fails or IP is invalid</returns>
    Task<GeoIPResult?> LookupAsync(string? ipAddress);

    /// <summary>
    /// Determines if the geolocation database is available and ready.
    /// </summary>
    bool IsAvailable { get; }
}
