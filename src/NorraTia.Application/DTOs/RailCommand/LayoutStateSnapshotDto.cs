/*
 * Runtime state is held in four dictionaries keyed by Guid, one each for turnouts, blocks, signals
 * and trains, alongside a session id and a last sequence number.
 */
namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Point-in-time snapshot of all mutable runtime state on a layout.
/// </summary>
public sealed class LayoutStateSnapshotDto
{
    public Guid LayoutId { get; init; }
    public Guid SessionId { get; init; }
    public long LastSequenceNumber { get; init; }
    /// <summary>
    /// Each dictionary starts empty when the initializer leaves it out.
    /// </summary>
    public Dictionary<Guid, TurnoutStateDto> TurnoutStates { get; init; } = new();
    public Dictionary<Guid, BlockStateDto> BlockStates { get; init; } = new();
    public Dictionary<Guid, SignalStateDto> SignalStates { get; init; } = new();
    public Dictionary<Guid, TrainStateDto> TrainStates { get; init; } = new();
}

public sealed class TurnoutStateDto
{
    public required string Position { get; init; }
    public bool IsLocked { get; init; }
    public Guid? LockedByRouteId { get; init; }
}

public sealed class BlockStateDto
{
    /// <summary>
    /// IsOccupied and OccupyingTrainId are separate fields, and nothing here requires a train id
    /// when a block is occupied.
    /// </summary>
    public bool IsOccupied { get; init; }
    public Guid? OccupyingTrainId { get; init; }
    public int? SpeedLimit { get; init; }
}

public sealed class SignalStateDto
{
    public required string Aspect { get; init; }
}

public sealed class TrainStateDto
{
    public Guid TrainId { get; init; }
    public required string Name { get; init; }
    public int Speed { get; init; }
    public required string Direction { get; init; }
    public Guid? BlockId { get; init; }
}
