/*
 * Turns a request to set or release the route between two nodes into one event in the current
 * session, keyed on the start node.
 */
using System.Text.Json;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class RouteCommand : OperationsCommand
{
    public Guid FromNodeId { get; }
    public Guid ToNodeId { get; }
    public RouteCommandAction Action { get; }

    public RouteCommand(Guid fromNodeId, Guid toNodeId, RouteCommandAction action = RouteCommandAction.Set)
    {
        FromNodeId = fromNodeId;
        ToNodeId = toNodeId;
        Action = action;
    }

    public override IReadOnlyList<OperationsEvent> ToEvents(LayoutState state)
    {
        // Only Release maps to RouteReleased. Set, and any other action value, produces RouteSet.
        var eventType = Action == RouteCommandAction.Release
            ? OperationsEventType.RouteReleased
            : OperationsEventType.RouteSet;

        // The start node becomes the event's node id, so the end node is found only in the JSON
        // payload, alongside the action name.
        var evt = OperationsEvent.Create(
            state.LayoutId,
            state.OrganizationId,
            eventType,
            FromNodeId,
            JsonSerializer.Serialize(new
            {
                fromNodeId = FromNodeId,
                toNodeId = ToNodeId,
                action = Action.ToString(),
            }));
        evt.SetSession(state.SessionId);

        return [evt];
    }
}
