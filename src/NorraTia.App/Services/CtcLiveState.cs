using System;
using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// Provenance of the <see cref="CtcLiveState"/> the Layout View is rendering.
/// Constructed explicitly so an unknown-state badge is always a
/// CHOICE (<see cref="PhysicalUnavailable"/>), never the side effect of an
/// "empty snapshot".
/// </summary>
public enum CtcLiveStateKind
{
    /// <summary>No physical feed wired yet — local simulation rendering. The
    /// CTC badge stays NOT LIVE in this state.</summary>
    LocalSim = 0,

    /// <summary>A physical feed (e.g. the XR-2 RailComm parser observer) is
    /// unavailable / stale; the badge stays NOT LIVE and every control is
    /// conservatively disabled.</summary>
    PhysicalUnavailable = 1,

    /// <summary>First real physical feed — listen-only XR-2 RailComm parsing.
    /// Occupancy/aspect/route truth comes from XR-2 traffic; the editor stays
    /// read-only until physical authority is proven.</summary>
    PhysicalReadOnly = 2,

    /// <summary>A future low-rate safe state poller. Not implemented — kept as
    /// a documented kind so callers cannot accidentally invent it.</summary>
    PhysicalPolled = 3,

    /// <summary>Register the panel io_device on a QuickTrack instance (authoritative).</summary>
    PhysicalLive = 4,
}

/// <summary>
/// Immutable, value-comparable snapshot of "what is the live CTC state right
/// now". Pushed into <see cref="TrackEditor.TrackEditorPanel.SetLiveState"/>;
/// never derived by the panel for control authority (the panel only paints
/// whatever truth this names). Pure data — independent of any Avalonia type.
/// </summary>
public sealed record CtcLiveState(
    CtcLiveStateKind Source,
    IReadOnlyDictionary<Guid, string> SignalAspects,
    IReadOnlyDictionary<Guid, string> TurnoutPositions,
    IReadOnlyDictionary<Guid, CtcBlockOccupancy> BlockStates,
    DateTime TimestampUtc,
    string? Reason = null)
{
    /// <summary>True when the badge must stay NOT LIVE and all writes must
    /// be refused because no physical truth is available.</summary>
    public bool IsUnavailable => Source == CtcLiveStateKind.PhysicalUnavailable;

    /// <summary>Conservative empty snapshot — "we don't know," NOT "everything
    /// is clear." Used by tests and early startup when the parser hasn't
    /// produced a state yet; controls stay disabled by policy.</summary>
    public static CtcLiveState Unavailable(string? reason = null) => new(
        Source: CtcLiveStateKind.PhysicalUnavailable,
        SignalAspects: new Dictionary<Guid, string>(),
        TurnoutPositions: new Dictionary<Guid, string>(),
        BlockStates: new Dictionary<Guid, CtcBlockOccupancy>(),
        TimestampUtc: DateTime.UtcNow,
        Reason: reason ?? "Physical feed unavailable");

    /// <summary>Convenience for "no data, but we know we're still in
    /// local-sim mode" — used to seed the panel before a feed exists.</summary>
    public static CtcLiveState EmptySim() => new(
        Source: CtcLiveStateKind.LocalSim,
        SignalAspects: new Dictionary<Guid, string>(),
        TurnoutPositions: new Dictionary<Guid, string>(),
        BlockStates: new Dictionary<Guid, CtcBlockOccupancy>(),
        TimestampUtc: DateTime.UtcNow);
}

/// <summary>Per-block occupancy state. Named <c>CtcBlockOccupancy</c> (not
/// the bare <c>BlockOccupancy</c>) so the existing private
/// <c>LayoutViewService.BlockOccupancy</c> render-DTO does not collide.</summary>
public sealed record CtcBlockOccupancy(
    bool IsOccupied,
    string? OccupyingTrainName = null,
    Guid? OccupyingTrainId = null);
