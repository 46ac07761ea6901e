namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Analyzes maximum flow through the track graph using Edmonds-Karp algorithm.
/// 
/// Answers the question: If every edge can carry one unit of traffic simultaneously,
/// what is the maximum throughput that can flow from a source node to a sink?
/// 
/// Context:
/// - Identifies the actual capacity limit of a yard/switchyard design
/// - Shows where additional tracks or switches are needed to reach design throughput
/// </summary>
public class MaxFlowAnalyzer
{
	/// <summary>
	/// Computes the maximum number of units that can flow simultaneously
	/// from the source node to the sink node, given the current edge set.
	/// 
	/// This assumes unit capacity per edge — one car (or one direction) per track segment.
	/// </summary>
	public int ComputeMaxFlow(TrackGraph graph, Guid source, Guid sink) {
		// Missing endpoints give zero flow instead of an error.
		if (graph.GetNode(source) == null || graph.GetNode(sink) == null) {
			return 0;
		}

		// Zero is returned when source equals sink, because BFS would never leave the source.
		if (source == sink) {
			return 0;
		}

		// Build a deterministic node ordering for the matrix indices
		var nodeIds = graph.Nodes.Select(n => n.Id).ToList();
		// The capacity matrix is mutated in place as the residual graph; it is built fresh on
		// every call, so repeated calls do not interfere.
		var capacity = BuildCapacityMatrix(graph, nodeIds);

		var index = new Dictionary<Guid, int>();
		for (int i = 0; i < nodeIds.Count; i++) {
			index[nodeIds[i]] = i;
		}

		if (!index.ContainsKey(source) || !index.ContainsKey(sink)) {
			return 0;
		}

		int sourceIdx = index[source];
		int sinkIdx = index[sink];
		int maxFlow = 0;

		while (true) {
			var parent = BreadthFirstSearch(capacity, sourceIdx, sinkIdx, nodeIds.Count);
			if (parent == null) {
				break;
			}

			// Find the bottleneck along the augmenting path
			int pathFlow = int.MaxValue;
			int v = sinkIdx;
			while (v != sourceIdx) {
				int u = parent[v];
				pathFlow = Math.Min(pathFlow, capacity[u, v]);
				v = u;
			}

			// Update residual capacities — add reverse edges for flow cancellation
			v = sinkIdx;
			while (v != sourceIdx) {
				int u = parent[v];
				capacity[u, v] -= pathFlow;
				// The reverse capacity lets a later path undo this flow. For example, sending 1
				// along u to v leaves u,v at 0 and raises v,u by 1.
				capacity[v, u] += pathFlow;
				v = u;
			}

			maxFlow += pathFlow;
		}

		return maxFlow;
	}

	/// <summary>
	/// Build the initial residual capacity matrix from the graph.
	/// Each edge gets unit capacity from source to target, and also in reverse when bidirectional.
	/// </summary>
	private static int[,] BuildCapacityMatrix(TrackGraph graph, List<Guid> nodeIds) {
		int n = nodeIds.Count;
		var capacity = new int[n, n];
		var index = new Dictionary<Guid, int>();

		for (int i = 0; i < n; i++) {
			index[nodeIds[i]] = i;
		}

		foreach (var edge in graph.Edges) {
			if (index.TryGetValue(edge.SourceNodeId, out var u)
&& index.TryGetValue(edge.TargetNodeId, out var v)) {
				// Unit capacity along the edge; bidirectional segments carry
				// one unit in the reverse direction as well.
				capacity[u, v] += 1;
				if (edge.IsBidirectional) {
					capacity[v, u] += 1;
				}
			}
		}

		return capacity;
	}

	/// <summary>
	/// Find an augmenting path from source to sink using BFS.
	/// Returns the parent array for path reconstruction, or null if no path exists.
	/// </summary>
	private static int[] BreadthFirstSearch(int[,] capacity, int source, int sink, int nodeCount) {
		var visited = new bool[nodeCount];
		var parent = new int[nodeCount];
		Array.Fill(parent, -1);

		visited[source] = true;
		var queue = new Queue<int>();
		queue.Enqueue(source);

		while (queue.Count > 0) {
			int u = queue.Dequeue();

			for (int v = 0; v < nodeCount; v++) {
				// Only edges with remaining residual capacity are followed, which keeps every
				// augmenting path feasible.
				if (visited[v] || capacity[u, v] <= 0) {
					continue;
				}

				visited[v] = true;
				parent[v] = u;

				// Returning as soon as the sink is labelled yields the BFS shortest path, which is
				// what bounds Edmonds-Karp's iteration count.
				if (v == sink) {
					return parent;
				}

				queue.Enqueue(v);
			}
		}

		return null;
	}
}
