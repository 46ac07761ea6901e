namespace NorraTia.App.Services;

/// <summary>
/// Inbound and outbound trains for the arrival-departure view.
/// </summary>
public sealed record YardInboundOutbound(
    System.Guid YardLocationId,
    System.Collections.Generic.IReadOnlyList<YardTrain> Inbound,
    System.Collections.Generic.IReadOnlyList<YardTrain> Outbound)
{
    /// <summary>
    /// Both lists are empty rather than null, so views can bind and enumerate them without null
    /// checks.
    /// </summary>
    public static YardInboundOutbound Empty(System.Guid yardLocationId) =>
        new(yardLocationId, System.Array.Empty<YardTrain>(), System.Array.Empty<YardTrain>());
}

/// <summary>
/// Detail for one track: its cars plus the track's accepted car types.
/// </summary>
public sealed record YardTrackDetail(
    System.Guid TrackId,
    string TrackName,
    string TrackType,
    int Capacity,
    int CurrentCars,
    int AvailableSpots,
    decimal UtilizationPercent,
    decimal? LengthFeet,
    System.Collections.Generic.IReadOnlyList<string> AcceptedCarTypes,
    System.Collections.Generic.IReadOnlyList<YardCar> Cars);

/// <summary>
/// The browsable form of a selected yard. A null Overview means no yard is
/// selected or available.
/// </summary>
public sealed record YardSnapshot(
    YardOverview? Overview,
    System.Collections.Generic.IReadOnlyList<YardTrackOccupancy> Occupancy,
    System.Collections.Generic.IReadOnlyList<YardCar> Inventory,
    System.Collections.Generic.IReadOnlyList<YardClassificationCut> Classification,
    YardInboundOutbound? ArrivalDeparture)
{
    /// <summary>
    /// A snapshot with no overview is treated as having no yard, even if its lists hold items.
    /// </summary>
    public bool HasYard => Overview is not null;

    /// <summary>
    /// Returns empty lists and a null arrival-departure view, so callers only need HasYard to tell
    /// this apart from a loaded yard.
    /// </summary>
    public static YardSnapshot NoYard() =>
        new(null,
            System.Array.Empty<YardTrackOccupancy>(),
            System.Array.Empty<YardCar>(),
            System.Array.Empty<YardClassificationCut>(),
            null);
}
