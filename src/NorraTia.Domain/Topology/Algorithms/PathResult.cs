namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Represents the result of a shortest path query between two nodes.
/// </summary>
public class PathResult {
	/// <summary>
	/// Ordered sequence of node IDs from source to target.
	/// Empty if no path was found.
	/// </summary>
	public IReadOnlyList<Guid> Nodes { get; }

	/// <summary>
	/// Sum of edge weights along the path. Represents actual distance.
	/// Zero if no path was found.
	/// </summary>
	public double TotalWeight { get; }

	/// <summary>
	/// True when a valid path was found between the requested nodes.
	/// False when the nodes are disconnected or not in the graph.
	/// </summary>
	public bool IsFound { get; }

	/// <summary>
	/// The node list is stored as given, not copied.
	/// </summary>
	private PathResult(IReadOnlyList<Guid> nodes, double totalWeight, bool isFound) {
		Nodes = nodes;
		TotalWeight = totalWeight;
		IsFound = isFound;
	}

	public static PathResult Found(IReadOnlyList<Guid> nodes, double totalWeight) {
		return new PathResult(nodes, totalWeight, true);
	}

	public static PathResult NotFound() {
		// A not-found result has empty Nodes and zero weight, so callers must test IsFound rather
		// than the weight, because a one-node path also weighs zero.
		return new PathResult(Array.Empty<Guid>(), 0.0, false);
	}
}
