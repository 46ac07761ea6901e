namespace NorraTia.Application.Interfaces;

/// <summary>
/// Current location and track information for crew.
/// </summary>
public record CrewLocationInfo
{
    /// <summary>
    /// Current track block the locomotive/crew is occupying.
    /// </summary>
    public string CurrentBlock { get; init; } = string.Empty;

    /// <summary>
    /// Direction of travel ("N", "S", "E", "W", or blank if in yard).
    /// </summary>
    public string Direction { get; init; } = string.Empty;

    /// <summary>
    /// Current milepost value.
    /// </summary>
    public string Milepost { get; init; } = string.Empty;

    /// <summary>
    /// Current subdivision name.
    /// </summary>
    public string Subdivision { get; init; } = string.Empty;

    /// <summary>
    /// Track grade percentage (positive = uphill, negative = downhill).
    /// </summary>
    public double GradePercent { get; init; }

    /// <summary>
    /// Track curvature in degrees.
    /// 0 = straight track, higher values = sharper curves.
    /// </summary>
    public double CurvatureDegrees { get; init; }

    /// <summary>
    /// Current track speed limit in MPH.
    /// </summary>
    public int TrackSpeedLimitMph { get; init; } = 60;

    /// <summary>
    /// Next scheduled station or yard stop.
    /// </summary>
    public string? NextStation { get; init; }

    /// <summary>
    /// Distance to next station in miles.
    /// </summary>
    public double? DistanceToNextStationMiles { get; init; }

    /// <summary>
    /// Whether crew is in yard limits.
    /// </summary>
    public bool InYardLimits { get; init; }

    /// <summary>
    /// Whether crew is in restricted limits zone.
    /// </summary>
    public bool InRestrictedLimits { get; init; }
}
