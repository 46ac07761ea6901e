using NorraTia.Application.Queries.Economy;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Route calculator for economy graphs. Walks EconomyGraphEdge
/// adjacency to find a multi-hop path between two nodes, returning an
/// ordered list of RouteSegments or null when no path exists.
/// </summary>
public interface IEconomyRouteCalculator
{
    /// <summary>
    /// Resolves the shortest route from origin to destination, or null if the
    /// nodes are not connected within the loaded subgraph.
    /// </summary>
    IReadOnlyList<RouteSegment>? CalculateRoute(
        Guid originNodeId,
        Guid destinationNodeId,
        EconomyRoutingGraphDto subgraph);
}
