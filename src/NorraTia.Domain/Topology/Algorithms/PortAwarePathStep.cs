namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Represents a single step in a port-aware path through the track graph.
/// Tracks the node, the port the train enters by, and the port the train departs via.
/// </summary>
/// <param name="NodeId">The node (switch/turnout or connection) on this path step.</param>
/// <param name="ArrivalPort">The port the train arrives at this node through (e.g., facing_point).</param>
/// <param name="DeparturePort">The port the train departs this node through (e.g., normal/reverse).</param>
/// <param name="EdgeId">The edge traversed to reach this node (null for start node).</param>
/// <param name="RouteName">
/// For turnout switch nodes: which route the switch must be set to for this path.
/// Null for non-switch nodes or when the switch stays in its current position.
/// </param>
public sealed record PortAwarePathStep(
    Guid NodeId,
    string ArrivalPort,
    string DeparturePort,
    Guid? EdgeId,
    string? RouteName);
