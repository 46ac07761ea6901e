/*
 * Settable flat form of a node, matching GraphNode's scalar fields, with config, ports and
 * internal routes held as JSON strings rather than objects.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Topology;

public class NodeDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Defaults to empty, unlike GraphNode.Name, which is set only through its constructor.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public GraphNodeType NodeType { get; set; }
    public int GridX { get; set; }
    public int GridY { get; set; }
    public double? WorldX { get; set; }
    public double? WorldY { get; set; }
    public double? WorldZ { get; set; }
    public int? MaxSpeedMph { get; set; }
    public bool IsNetworkGateway { get; set; }
    public bool IsModuleBoundary { get; set; }
    public string? ConfigJson { get; set; }
    public string? PortsJson { get; set; }
    public string? InternalRoutesJson { get; set; }
}
