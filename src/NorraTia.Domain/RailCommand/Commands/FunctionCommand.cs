/*
 * Turns a request to switch a decoder function on or off, for one unit of a train, into a single
 * FunctionActivated event in the current session.
 */
using System.Text.Json;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class FunctionCommand : OperationsCommand
{
    public Guid TrainId { get; }
    public int UnitPosition { get; }
    public int FunctionNumber { get; }
    public bool Activate { get; }

    public FunctionCommand(Guid trainId, int unitPosition, int functionNumber, bool activate)
    {
        TrainId = trainId;
        UnitPosition = unitPosition;
        FunctionNumber = functionNumber;
        Activate = activate;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // The same event type covers both on and off, and the Activate flag in the payload tells
        // them apart. No node id is given, so the train is the event's only anchor.
        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            OperationsEventType.FunctionActivated,
            eventData: System.Text.Json.JsonSerializer.Serialize(new
            {
                trainId = TrainId,
                unitPosition = UnitPosition,
                functionNumber = FunctionNumber,
                activate = Activate,
            }));
        evt.SetSession(state.SessionId);
        evt.SetTrain(TrainId);

        return [evt];
    }
}
