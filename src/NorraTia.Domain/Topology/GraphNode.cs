/*
 * Holds one topology node: identity, name and type fixed at construction, editable grid and
 * optional world coordinates, and its ports and internal routes. GetPort and GetRoutesFrom compare
 * port names ignoring case, so "North" and "north" name the same port.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Topology;

public class GraphNode
{
    public Guid Id { get; }
    public string Name { get; }
    public GraphNodeType NodeType { get; }
    public int GridX { get; set; }
    public int GridY { get; set; }
    public double? WorldX { get; set; }
    public double? WorldY { get; set; }
    public double? WorldZ { get; set; }
    public int? MaxSpeedMph { get; set; }

    public GraphNode(Guid id, string name, GraphNodeType nodeType)
    {
        Id = id;
        Name = name;
        NodeType = nodeType;
    }

    public bool IsNetworkGateway { get; set; }
    public bool IsModuleBoundary { get; set; }
    public object? Config { get; set; }
    public List<RSPPort> Ports { get; set; } = new();
    public List<RSPInternalRoute> InternalRoutes { get; set; } = new();
    public bool? CanReverse { get; set; }
    public IReadOnlyList<string> ReversePorts { get; set; } = Array.Empty<string>();
    public bool HasPorts => Ports.Count > 0;
    /// <summary>
    /// Returns the first port whose name matches ignoring case, or null when none does.
    /// </summary>
    public RSPPort? GetPort(string name) =>
        Ports.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns routes leaving the given port; a bidirectional route also matches through its
    /// ToPort, so a two-way route from A to B is returned for both "A" and "B". Each call builds a
    /// new list.
    /// </summary>
    public IReadOnlyList<RSPInternalRoute> GetRoutesFrom(string portName) =>
        InternalRoutes.Where(r =>
            string.Equals(r.FromPort, portName, StringComparison.OrdinalIgnoreCase)
            || (r.IsBidirectional
                && string.Equals(r.ToPort, portName, StringComparison.OrdinalIgnoreCase)))
          .ToList();
}
