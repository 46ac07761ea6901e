using System.Net;
using MaxMind.GeoIP2;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Locates IP addresses in a MaxMind GeoLite2/GeoIP2 City database read from the file at
/// <c>GeoIP:DatabasePath</c>. The database is licensed and does not ship: without the file the
/// service is unavailable and every lookup returns null (an empty location for audit rows).
/// </summary>
public sealed class GeoIPService : IGeoIPService, IGeoLocationService, IDisposable
{
    private readonly DatabaseReader? _reader;

    public GeoIPService(IConfiguration configuration, ILogger<GeoIPService> logger)
    {
        var path = configuration["GeoIP:DatabasePath"];
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            logger.LogInformation("GeoIP database not found at {Path}; sessions are shown without location", path);
            return;
        }

        try
        {
            _reader = new DatabaseReader(path);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "GeoIP database at {Path} could not be opened", path);
        }
    }

    public bool IsAvailable => _reader != null;

    public Task<GeoIPResult?> LookupAsync(string? ipAddress)
    {
        if (_reader == null || !IPAddress.TryParse(ipAddress, out var address)
            || !_reader.TryCity(address, out var city))
        {
            return Task.FromResult<GeoIPResult?>(null);
        }

        return Task.FromResult<GeoIPResult?>(new GeoIPResult
        {
            City = city.City.Name,
            Region = city.MostSpecificSubdivision.Name,
            Country = city.Country.Name
        });
    }

    /// <summary>"City, Country" (e.g. "New York, United States"), leaving out the unknown parts.</summary>
    public async Task<string> GetLocationAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        var result = await LookupAsync(ipAddress);
        return string.Join(", ", new[] { result?.City, result?.Country }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    public void Dispose() => _reader?.Dispose();
}
