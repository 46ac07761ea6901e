using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

/// <summary>
/// Atomic two-in-one: claims a new block as occupied AND releases the train's
/// previous block. Eliminates the GetBlockByTrain race window that exists
/// when sensor handlers use separate BlockOccupied + BlockCleared commands.
/// </summary>
public sealed class TrainHandoffCommand : OperationsCommand
{
    public Guid NewBlockNodeId { get; }
    public Guid SourceBlockNodeId { get; }
    public Guid TrainId { get; }

    public TrainHandoffCommand(Guid newBlockNodeId, Guid sourceBlockNodeId, Guid trainId)
    {
        NewBlockNodeId = newBlockNodeId;
        SourceBlockNodeId = sourceBlockNodeId;
        TrainId = trainId;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // The occupy event is built before the release so the new block is claimed first in the
        // returned order.
        var occupyEvt = OperationsEvent.Create(
            state.LayoutId, state.OrganizationId,
            OperationsEventType.BlockOccupied,
            NewBlockNodeId,
            System.Text.Json.JsonSerializer.Serialize(new { action = BlockCommandAction.Occupy.ToString() }));
        occupyEvt.SetSession(state.SessionId);
        // Only the occupy event is linked to the train; the release event carries just the source
        // block.
        occupyEvt.SetTrain(TrainId);

        var releaseEvt = OperationsEvent.Create(
            state.LayoutId, state.OrganizationId,
            OperationsEventType.BlockCleared,
            SourceBlockNodeId,
            System.Text.Json.JsonSerializer.Serialize(new { action = BlockCommandAction.Release.ToString() }));
        releaseEvt.SetSession(state.SessionId);

        // Both events come from one call, so the train always has a block between the two.
        return [occupyEvt, releaseEvt];
    }
}
