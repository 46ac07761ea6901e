namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Solves graph puzzles using breadth-first search over the state space.
/// 
/// BFS guarantees minimum-move solutions because all moves have equal cost.
/// 
/// The solver enumerates every legal move from each state:
/// - Locomotive + coupled cars can move along any edge to a connected node.
/// - Any car at the locomotive's current node can be coupled.
/// - Any car currently coupled can be uncoupled.
/// 
/// States are deduplicated using GraphPuzzleState's structural equality,
/// preventing exponential blowup from revisited configurations.
/// </summary>
public sealed class GraphPuzzleSolver
{
	private const int DefaultMaxMoves = 100;

	/// <summary>
	/// Find the minimum-move solution from the initial state to a state satisfying the goals.
	/// Returns null if no solution exists within the move limit.
	/// </summary>
	public GraphPuzzleSolution Solve(
	GraphPuzzleState initialState,
	GraphPuzzleGoals goals,
	TrackGraph topology,
	int maxMoves = DefaultMaxMoves) {
		if (goals.IsSatisfied(initialState)) {
			// A start that already meets the goals counts as one explored state and needs zero
			// moves.
			return GraphPuzzleSolution.Solved(new List<GraphPuzzleMove>(), 1);
		}

		// The initial state is marked visited before the search so no move can lead back into it.
		var visited = new HashSet<GraphPuzzleState> { initialState };
		var queue = new Queue<SearchNode>();
		queue.Enqueue(new SearchNode(initialState, null, null, 0));

		int statesExplored = 1;

		while (queue.Count > 0) {
			var node = queue.Dequeue();

			// Nodes at the move limit are not expanded; this guard and the enqueue check below
			// both enforce maxMoves.
			if (node.Depth >= maxMoves) {
				continue;
			}

			foreach (var move in EnumerateMoves(topology, node.State)) {
				var successor = node.State.ApplyMove(move);
				statesExplored++;

				// A state reached earlier was reached in no more moves, so a later arrival is
				// dropped.
				if (!visited.Add(successor)) {
					continue;
				}

				var successorNode = new SearchNode(successor, node, move, node.Depth + 1);

				// The goal is tested when the state is generated, not when it is dequeued, which
				// saves one full BFS layer and still gives the fewest moves.
				if (goals.IsSatisfied(successor)) {
					var path = ReconstructPath(successorNode);
					return GraphPuzzleSolution.Solved(path, statesExplored);
				}

				if (successorNode.Depth < maxMoves) {
					queue.Enqueue(successorNode);
				}
			}
		}

		// This returns null rather than Unsolvable, so callers must check for null.
		return null; // No solution found within move limit
	}

	private static List<GraphPuzzleMove> ReconstructPath(SearchNode node) {
		var path = new List<GraphPuzzleMove>();
		var current = node;

		// Only the root has a null Move, so the walk stops there; the moves are collected from the
		// goal back to the start.
		while (current?.Move != null) {
			path.Add(current.Move);
			current = current.Parent;
		}

		path.Reverse();
		return path;
	}

	/// <summary>
	/// Enumerates all legal moves from a given state:
	/// 1. Move locomotive + coupled cars along any edge to a neighbor.
	/// 2. Couple any non-coupled car at the locomotive's node.
	/// 3. Uncouple any currently coupled car.
	/// </summary>
	private static IEnumerable<GraphPuzzleMove> EnumerateMoves(TrackGraph topology, GraphPuzzleState state) {
		var locoNode = state.LocomotiveNodeId;

		// Type 1: Move locomotive (+ coupled cars) to each neighbor
		foreach (var neighbor in topology.GetNeighbors(locoNode)) {
			// Each move carries a copy of the coupled set so the recorded cars do not depend on
			// later states.
			yield return GraphPuzzleMove.CreateMove(
			locoNode, neighbor, state.CoupledCars.ToList());
		}

		// Type 2: Couple any car at this node that isn't already coupled
		foreach (var carId in state.GetCarsOnNode(locoNode)) {
			if (!state.CoupledCars.Contains(carId)) {
				yield return GraphPuzzleMove.CreateCouple(locoNode, new List<string> { carId });
			}
		}

		// Type 3: Uncouple any coupled car
		foreach (var carId in state.CoupledCars) {
			yield return GraphPuzzleMove.CreateUncouple(locoNode, new List<string> { carId });
		}
	}

	private sealed record SearchNode(
	GraphPuzzleState State,
	SearchNode Parent,
	GraphPuzzleMove Move,
	int Depth);
}
