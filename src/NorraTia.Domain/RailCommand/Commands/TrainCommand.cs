/*
 * Turns a place, remove, couple or uncouple request for a train into one event, keyed on a block
 * node and linked to the train, in the current session.
 */
using System.Text.Json;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class TrainCommand : OperationsCommand
{
    public Guid TrainId { get; }
    public Guid BlockNodeId { get; }
    public TrainCommandAction Action { get; }
    public Guid? TargetTrainId { get; }

    /// <summary>
    /// Action defaults to Place. TargetTrainId is optional and appears only in the payload; it is
    /// never linked to the event.
    /// </summary>
    public TrainCommand(Guid trainId, Guid blockNodeId, TrainCommandAction action = TrainCommandAction.Place, Guid? targetTrainId = null)
    {
        TrainId = trainId;
        BlockNodeId = blockNodeId;
        Action = action;
        TargetTrainId = targetTrainId;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // Any action value outside the four handled ones throws InvalidOperationException instead
        // of producing an event.
        var eventType = Action switch
        {
            TrainCommandAction.Place => OperationsEventType.TrainPlaced,
            TrainCommandAction.Remove => OperationsEventType.TrainRemoved,
            TrainCommandAction.Couple => OperationsEventType.TrainCoupled,
            TrainCommandAction.Uncouple => OperationsEventType.TrainUncoupled,
            _ => throw new InvalidOperationException($"Unknown train action: {Action}"),
        };

        // The payload repeats the train and block ids, so consumers can read them without the
        // event's own links.
        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            eventType,
            BlockNodeId,
            JsonSerializer.Serialize(new { trainId = TrainId, blockNodeId = BlockNodeId, action = Action.ToString(), targetTrainId = TargetTrainId }));
        evt.SetSession(state.SessionId);
        evt.SetTrain(TrainId);

        return [evt];
    }
}
