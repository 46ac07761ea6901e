/*
 * Converts domain operations objects into transport DTOs for the operations hub: events, layout
 * state snapshots and safety denials. Two paths produce the same LayoutStateSnapshotDto.
 * MapLayoutState reads a live LayoutState, converts enum fields to names and carries the sequence
 * number and train states. MapProviderSnapshot reads a provider's CTC panel view whose values are
 * already strings, and fills fewer fields. Every method is static and keeps no state. Each call
 * builds new dictionaries and DTO objects rather than reusing the source collections.
 */
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.DTOs.RailCommand;

public sealed class OperationsEventDto
{
    /// <summary>
    /// Holds the domain enum rendered by ToString, so it is the member name, or the numeric value
    /// if the enum holds an undefined number.
    /// </summary>
    public required string EventType { get; init; }
    public Guid? NodeId { get; init; }
    public Guid? TrainId { get; init; }
    public string? DataJson { get; init; }
    public long SequenceNumber { get; init; }
    public DateTime TimestampUtc { get; init; }
}

/// <summary>
/// Describes a command that was refused. ViolationType is optional and may be left null.
/// </summary>
public sealed class SafetyDenialDto
{
    public required string CommandType { get; init; }
    public required string Reason { get; init; }
    public string? ViolationType { get; init; }
}

public static class OperationsHubMapper
{
    /// <summary>
    /// Renames across the boundary: SourceNodeId becomes NodeId and CreatedAt becomes TimestampUtc.
    /// </summary>
    public static OperationsEventDto MapEvent(OperationsEvent evt)
        => new()
        {
            EventType = evt.EventType.ToString(),
            NodeId = evt.SourceNodeId,
            TrainId = evt.TrainId,
            DataJson = evt.DataJson,
            SequenceNumber = evt.SequenceNumber,
            TimestampUtc = evt.CreatedAt
        };

    /// <summary>
    /// Copies each of the four state collections key by key into a new dictionary, so an empty
    /// collection yields an empty dictionary. Turnout Position, train Direction and signal Aspect
    /// are converted to strings with ToString, so the transport shape never exposes the domain
    /// enums.
    /// </summary>
    public static LayoutStateSnapshotDto MapLayoutState(LayoutState state)
        => new()
        {
            LayoutId = state.LayoutId,
            SessionId = state.SessionId,
            LastSequenceNumber = state.LastSequenceNumber,
            TurnoutStates = state.Turnouts.ToDictionary(
                kvp => kvp.Key,
                kvp => new TurnoutStateDto
                {
                    Position = kvp.Value.Position.ToString(),
                    IsLocked = kvp.Value.IsLocked,
                    LockedByRouteId = kvp.Value.LockedByRouteId
                }),
            BlockStates = state.Blocks.ToDictionary(
                kvp => kvp.Key,
                kvp => new BlockStateDto
                {
                    IsOccupied = kvp.Value.IsOccupied,
                    OccupyingTrainId = kvp.Value.OccupyingTrainId,
                    SpeedLimit = kvp.Value.SpeedLimit
                }),
            SignalStates = state.Signals.ToDictionary(
                kvp => kvp.Key,
                kvp => new SignalStateDto
                {
                    Aspect = kvp.Value.Aspect.ToString()
                }),
            TrainStates = state.Trains.ToDictionary(
                kvp => kvp.Key,
                kvp => new TrainStateDto
                {
                    TrainId = kvp.Value.TrainId,
                    Name = kvp.Value.Name,
                    Speed = kvp.Value.Speed,
                    Direction = kvp.Value.Direction.ToString(),
                    BlockId = kvp.Value.BlockId
                })
        };

    /// <summary>
    /// Maps the provider's <see cref="CtcPanelStateResult"/> view model to
    /// the same transport-friendly <see cref="LayoutStateSnapshotDto"/> shape.
    /// Used by the fallback path when no live simulator is
    /// registered for a layout — the returned snapshot still satisfies the
    /// "initial state on connect" contract so frontends always have a
    /// deterministic baseline. <see cref="LayoutStateSnapshotDto.LastSequenceNumber"/>
    /// is left at its default (the fallback path has no event log).
    /// </summary>
    public static LayoutStateSnapshotDto MapProviderSnapshot(
        Guid layoutId,
        Guid sessionId,
        OperationsStateSnapshot snapshot)
    {
        // The panel view's turnout and signal values are assigned straight to the string Position
        // and Aspect properties, with no ToString conversion.
        CtcPanelStateResult s = snapshot.State;

        // Only position, occupancy and aspect are filled. IsLocked, LockedByRouteId, SpeedLimit
        // and TrainStates are not set here, so they keep the DTO defaults.
        return new LayoutStateSnapshotDto
        {
            LayoutId = layoutId,
            SessionId = sessionId,
            TurnoutStates = s.TurnoutPositionsByNodeId.ToDictionary(
                kvp => kvp.Key,
                kvp => new TurnoutStateDto { Position = kvp.Value }),
            BlockStates = s.BlockStatesByNodeId.ToDictionary(
                kvp => kvp.Key,
                kvp => new BlockStateDto
                {
                    IsOccupied = kvp.Value.IsOccupied,
                    OccupyingTrainId = kvp.Value.OccupyingTrainId
                }),
            SignalStates = s.SignalAspectsByNodeId.ToDictionary(
                kvp => kvp.Key,
                kvp => new SignalStateDto { Aspect = kvp.Value })
        };
    }

    /// <summary>
    /// violationType defaults to null, so a call with only a command type and reason gives a denial
    /// with no ViolationType.
    /// </summary>
    public static SafetyDenialDto MapDenial(string commandType, string reason, string? violationType = null)
        => new()
        {
            CommandType = commandType,
            Reason = reason,
            ViolationType = violationType
        };
}
