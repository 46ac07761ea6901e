/*
 * Turns a request to occupy or clear one block node into a single operations event, stamped with
 * the layout, organization and session taken from the supplied LayoutState.
 */
using System.Text.Json;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class BlockCommand : OperationsCommand
{
    public Guid BlockNodeId { get; }
    public BlockCommandAction Action { get; }
    public Guid? TrainId { get; }

    public BlockCommand(Guid blockNodeId, BlockCommandAction action, Guid? trainId = null)
    {
        BlockNodeId = blockNodeId;
        Action = action;
        TrainId = trainId;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // Only Occupy yields BlockOccupied. Every other action value, including Release, maps to
        // BlockCleared.
        var eventType = Action == BlockCommandAction.Occupy
            ? OperationsEventType.BlockOccupied
            : OperationsEventType.BlockCleared;

        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            eventType,
            BlockNodeId,
            System.Text.Json.JsonSerializer.Serialize(new { action = Action.ToString() }));
        evt.SetSession(state.SessionId);

        // The train is linked only when one was given, so a clear sent without a train leaves the
        // event unlinked.
        if (TrainId.HasValue)
            evt.SetTrain(TrainId.Value);

        return [evt];
    }
}
