namespace NorraTia.Domain.Topology;

/// <summary>
/// Immutable snapshot of registry-sourced default values that accompany a
/// selected track class (e.g. "Main", "Branch", "Yard"). Use <c>with</c> to
/// derive a new record when an override is needed.
/// </summary>
public sealed record TrackClassDefaultsRecord(
    double  MinRadiusMm,
    decimal DefaultFrogNumber,
    int     DefaultSpeedLimitMph,
    double  RoutingWeight,
    double  StrokeWidth);
