namespace NorraTia.Application.Interfaces;

/// <summary>
/// Where an IP address is located; any part may be unknown.
/// </summary>
public record GeoIPResult
{
    public string? City { get; init; }
    public string? Region { get; init; }
    public string? Country { get; init; }

    /// <summary>"City, Region, Country", leaving out the unknown parts.</summary>
    public string ToDisplayString() =>
        string.Join(", ", new[] { City, Region, Country }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
