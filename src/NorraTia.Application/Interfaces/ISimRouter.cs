/*
 * Immutable records describe a simulated route: its totals and flags, plus a hop list where each
 * hop holds its own segment figures and a cumulative distance.
 */
namespace NorraTia.Application.Interfaces;

public sealed record SimRoute
{
    public decimal TotalDistanceMiles { get; init; }
    public decimal AverageSpeedMph { get; init; }
    public int EstimatedTransitDays { get; init; }
    public IReadOnlyList<SimRouteHop> Hops { get; init; } = [];
    /// <summary>
    /// Defaults to empty JSON array text, matching the empty Hops default.
    /// </summary>
    public string RouteHopsJson { get; init; } = "[]";
    public bool IsInternational { get; init; }
    public bool UsesCongestionCorridor { get; init; }
}

public sealed record SimRouteHop
{
    public string Name { get; init; } = string.Empty;
    public string Region { get; init; } = string.Empty;
    /// <summary>
    /// Running total of miles, unlike the per-segment SegmentDistanceMiles.
    /// </summary>
    public decimal CumulativeDistanceMiles { get; init; }
    public decimal SegmentDistanceMiles { get; init; }
    public decimal SegmentSpeedMph { get; init; }
    public SimRouteHopType HopType { get; init; }
}
