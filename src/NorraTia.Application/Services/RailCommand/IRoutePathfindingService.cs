namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Shortest path through a graph between two BlockNodes.
/// </summary>
public interface IRoutePathfindingService
{
    /// <summary>
    /// Synchronous. The caller supplies the whole graph each time, so the service keeps no graph
    /// state of its own.
    /// </summary>
    RoutePathResult FindPath(
        Guid startBlockNodeId,
        Guid endBlockNodeId,
        IReadOnlyList<PathfindingNode> nodes,
        IReadOnlyList<PathfindingEdge> edges);
}
