/*
 * Describes a named connection point on a node, with its direction, a role that defaults to
 * Endpoint, and a transport mode.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;

namespace NorraTia.Domain.Topology;

public sealed record RSPPort
{
    public required string Name { get; init; }
    public required CellDirection Direction { get; init; }
    public PortRole Role { get; init; } = PortRole.Endpoint;
    public TransportMode TransportMode { get; init; }
}
