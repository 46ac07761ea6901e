/*
 * Names a route between two nodes as a list of edge ids, with an optional speed limit.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Topology;

public class GraphPath
{
    public Guid Id { get; set; }
    public Guid FromNodeId { get; set; }
    public Guid ToNodeId { get; set; }
    public List<Guid> EdgeIds { get; set; } = new();
    public int? MaxSpeedMph { get; set; }

    public string Name { get; set; } = string.Empty;
}
