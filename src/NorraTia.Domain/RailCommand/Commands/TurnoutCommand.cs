/*
 * Records a request to move one turnout node to a position as a single TurnoutThrown event in the
 * current session.
 */
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class TurnoutCommand : OperationsCommand
{
    public Guid TurnoutNodeId { get; }
    public TurnoutPosition Position { get; }

    public TurnoutCommand(Guid turnoutNodeId, TurnoutPosition position)
    {
        TurnoutNodeId = turnoutNodeId;
        Position = position;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // The same event type is used for every position; the position's enum name in the payload
        // tells which one was set.
        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            OperationsEventType.TurnoutThrown,
            TurnoutNodeId,
            System.Text.Json.JsonSerializer.Serialize(new { position = Position.ToString() }));
        evt.SetSession(state.SessionId);

        return [evt];
    }
}
