namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for geolocation lookups using MaxMind GeoLite2 or similar
/// </summary>
public interface IGeoLocationService
{
    /// <summary>
    /// Gets location string from IP address (e.g., "New York, United States")
    /// </summary>
    Task<string> GetLocationAsync(string ipAddress, CancellationToken cancellationToken = default);
}
