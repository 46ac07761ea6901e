namespace NorraTia.Domain.Topology;

/// <summary>
/// Default derived properties for each Main Track Types branch.
/// Used to auto-initialize geometry and routing weight when the user creates track of a given class.
/// All values can be overridden per-instance after creation.
/// </summary>
public static class TrackClassDefaults
{
    /// <summary>
    /// Returns the default derived properties for a given track class code.
    /// The record is an immutable snapshot of registry defaults; callers that need
    /// to mutate must use <c>with</c> to produce an independent copy.
    /// </summary>
    public static TrackClassDefaultsRecord Get(string trackClass)
        => Defaults.TryGetValue(trackClass, out var d) ? d : Fallback;

    // ── Registry ─────────────────────────────────────────────────────────

    private static readonly Dictionary<string, TrackClassDefaultsRecord> Defaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Main"]        = new TrackClassDefaultsRecord(MinRadiusMm:  609.6,  DefaultFrogNumber: 6.0m,  DefaultSpeedLimitMph: 60, RoutingWeight: 1.0, StrokeWidth: 3.0),
        ["Branch"]      = new TrackClassDefaultsRecord(MinRadiusMm:  558.8,  DefaultFrogNumber: 6.0m,  DefaultSpeedLimitMph: 40, RoutingWeight: 1.5, StrokeWidth: 2.5),
        ["Siding"]      = new TrackClassDefaultsRecord(MinRadiusMm:  457.2,  DefaultFrogNumber: 4.0m,  DefaultSpeedLimitMph: 25, RoutingWeight: 3.0, StrokeWidth: 2.0),
        ["Yard"]        = new TrackClassDefaultsRecord(MinRadiusMm:  457.2,  DefaultFrogNumber: 4.0m,  DefaultSpeedLimitMph: 10, RoutingWeight: 5.0, StrokeWidth: 2.0),
        ["Industry"]    = new TrackClassDefaultsRecord(MinRadiusMm:  381.0,  DefaultFrogNumber: 4.0m,  DefaultSpeedLimitMph:  5, RoutingWeight: 8.0, StrokeWidth: 1.5),
        ["Staging"]     = new TrackClassDefaultsRecord(MinRadiusMm:  558.8,  DefaultFrogNumber: 6.0m,  DefaultSpeedLimitMph: 30, RoutingWeight: 2.0, StrokeWidth: 2.5),
        ["Interchange"] = new TrackClassDefaultsRecord(MinRadiusMm:  558.8,  DefaultFrogNumber: 6.0m,  DefaultSpeedLimitMph: 25, RoutingWeight: 2.5, StrokeWidth: 2.5),
        ["Lead"]        = new TrackClassDefaultsRecord(MinRadiusMm:  457.2,  DefaultFrogNumber: 4.0m,  DefaultSpeedLimitMph: 15, RoutingWeight: 4.0, StrokeWidth: 2.0),
        ["Runaround"]   = new TrackClassDefaultsRecord(MinRadiusMm:  558.8,  DefaultFrogNumber: 6.0m,  DefaultSpeedLimitMph: 20, RoutingWeight: 3.5, StrokeWidth: 2.5),
    };

    /// <summary>
    /// Returned for any class without a registry entry, such as Maintenance. The same shared
    /// instance is returned each time, which is why callers must copy with "with". Its frog number
    /// is 6, while Siding and Yard use 4. A null trackClass makes TryGetValue throw.
    /// </summary>
    private static readonly TrackClassDefaultsRecord Fallback = new(MinRadiusMm: 457.2, DefaultFrogNumber: 6.0m, DefaultSpeedLimitMph: 25, RoutingWeight: 3.0, StrokeWidth: 2.0);
}
