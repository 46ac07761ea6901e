/*
 * Holds the outcome of a puzzle search as an immutable result: a move sequence marked solvable, or
 * an empty unsolvable one, each with its explored-state count.
 */
namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Represents the solution to a puzzle: a sequence of typed moves.
/// </summary>
public sealed class GraphPuzzleSolution
{
	public bool IsSolvable { get; }
	public int MoveCount { get; }
	public IReadOnlyList<GraphPuzzleMove> Moves { get; }
	public int StatesExplored { get; }

	private GraphPuzzleSolution(bool isSolvable, List<GraphPuzzleMove> moves, int statesExplored) {
		IsSolvable = isSolvable;
		// AsReadOnly wraps the passed list without copying it, so the caller should leave that
		// list unchanged; MoveCount is captured once here.
		Moves = moves.AsReadOnly();
		MoveCount = moves.Count;
		StatesExplored = statesExplored;
	}

	public static GraphPuzzleSolution Solved(List<GraphPuzzleMove> moves, int statesExplored) {
		return new GraphPuzzleSolution(true, moves, statesExplored);
	}

	/// <summary>
	/// MoveCount is zero here, as it also is for an already-solved start, so only IsSolvable tells
	/// the two apart.
	/// </summary>
	public static GraphPuzzleSolution Unsolvable(int statesExplored) {
		return new GraphPuzzleSolution(false, new List<GraphPuzzleMove>(), statesExplored);
	}
}
