/*
 * Holds a layout's state as plain init-only data, with one dictionary per element kind keyed by
 * element id and a nested snapshot class per value. The dictionaries default to empty, so a layout
 * with no trains or routes still yields empty maps. Routes are rebuilt through
 * RouteState.FromSnapshot.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.State;

/// <summary>
/// Serialisable copy of a <see cref="LayoutState"/> at <see cref="LastSequenceNumber"/>; events
/// after that number are replayed on top of it.
/// </summary>
public sealed class LayoutStateSnapshot
{
    public Guid LayoutId { get; init; }
    public Guid SessionId { get; init; }
    public Guid OrganizationId { get; init; }
    public long LastSequenceNumber { get; init; }
    public DateTime CreatedAtUtc { get; init; }

    public Dictionary<Guid, TurnoutSnapshot> Turnouts { get; init; } = new();
    public Dictionary<Guid, BlockSnapshot> Blocks { get; init; } = new();
    public Dictionary<Guid, SignalSnapshot> Signals { get; init; } = new();
    public Dictionary<Guid, TrainSnapshot> Trains { get; init; } = new();
    public Dictionary<Guid, RouteSnapshot> Routes { get; init; } = new();
    /// <summary>
    /// Movement authorities are stored as the domain objects themselves, with no separate snapshot
    /// class.
    /// </summary>
    public Dictionary<Guid, NorraTia.Domain.RailCommand.Movement.MovementAuthority> MovementAuthorities { get; init; } = new();

    public sealed class TurnoutSnapshot
    {
        public TurnoutPosition Position { get; init; }
        public bool IsLocked { get; init; }
        public Guid? LockedByRouteId { get; init; }
    }

    /// <summary>
    /// Entry and exit locks are held per block end, A and B, as four separate flags.
    /// DetectedTrainIds is kept beside the single OccupyingTrainId.
    /// </summary>
    public sealed class BlockSnapshot
    {
        public bool IsOccupied { get; init; }
        public Guid? OccupyingTrainId { get; init; }
        public int? SpeedLimit { get; init; }
        public bool EntryLockA { get; init; }
        public bool EntryLockB { get; init; }
        public bool ExitLockA { get; init; }
        public bool ExitLockB { get; init; }
        public List<Guid> DetectedTrainIds { get; init; } = new();
    }

    public sealed class SignalSnapshot
    {
        /// <summary>
        /// The aspect is kept twice: as code and name strings, and as the SignalAspect value in
        /// Aspect.
        /// </summary>
        public string AspectCode { get; init; } = string.Empty;
        public string AspectName { get; init; } = string.Empty;
        public int? MaxSpeedMph { get; init; }
        public bool IsStop { get; init; }
        public bool IsAbsolute { get; init; }
        public string? SystemCode { get; init; }
        public string? RuleReference { get; init; }
        public string? Reason { get; init; }
        public SignalAspect Aspect { get; init; }
    }

    public sealed class TrainSnapshot
    {
        public Guid TrainId { get; init; }
        public string Name { get; init; } = string.Empty;
        public int Speed { get; init; }
        public Direction Direction { get; init; }
        /// <summary>
        /// A train's place is kept both by block and by graph edge, node and direction, and each of
        /// these is nullable on its own.
        /// </summary>
        public Guid? BlockId { get; init; }
        public Guid? CurrentEdgeId { get; init; }
        public Guid? CurrentNodeId { get; init; }
        public GraphDirection? GraphDirection { get; init; }
        public Guid? NextSignalId { get; init; }
        public SignalAspect? NextSignalAspect { get; init; }
        public BlockEnd? Facing { get; init; }
    }

    public sealed class RouteSnapshot
    {
        public Guid RouteId { get; init; }
        /// <summary>
        /// Only a bool survives here. A Cancelled RouteState has IsActive false, and FromSnapshot
        /// maps false to Released, so such a route comes back as Released.
        /// </summary>
        public bool IsActive { get; init; }
        public List<Guid> LockedTurnoutIds { get; init; } = new();
        public List<Guid> LockedBlockIds { get; init; } = new();
    }
}
