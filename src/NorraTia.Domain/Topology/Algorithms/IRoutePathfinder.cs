namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Finds a path between two nodes of a track graph.
/// </summary>
public interface IRoutePathfinder
{
    PathResult FindShortestPath(TrackGraph graph, Guid source, Guid destination);
}
