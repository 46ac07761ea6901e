using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.RailCommand.Routing;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Projects the device positions a path requires onto the turnout and crossing positions of a
/// route registration. Devices are named by their graph node's display name (the cell id where
/// the cell has none).
/// </summary>
public static class RouteDevicePositionProjection
{
    public static (List<RouteTurnoutPosition> Turnouts, List<RouteCrossingPosition> Crossings) Project(
        RequiredDevicePositions required, IReadOnlyDictionary<Guid, string> cellIdToName)
    {
        string NameOf(Guid cellId) => cellIdToName.TryGetValue(cellId, out var name) ? name : cellId.ToString();

        var turnouts = required.Turnouts
            .Select(d => new RouteTurnoutPosition
            {
                TurnoutId = NameOf(d.CellId),
                RequiredPosition = Enum.TryParse<SimulationTurnoutState>(d.RequiredState, ignoreCase: true, out var state)
                    ? state
                    : SimulationTurnoutState.Unknown
            })
            .ToList();

        var crossings = required.Crossings
            .Select(d => new RouteCrossingPosition
            {
                CrossingId = NameOf(d.CellId),
                RequiredInternalRoute = d.InternalRoute ?? d.RequiredState
            })
            .ToList();

        return (turnouts, crossings);
    }
}
