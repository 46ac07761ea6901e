namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Represents a single atomic move in the graph puzzle.
/// Movement - locomotive + coupled cars follow an edge along a named track.
/// Couple - a rolling stock piece attaches to the locomotive
/// Uncouple - a rolling stock piece detaches from the locomotive
/// </summary>
public sealed class GraphPuzzleMove
{
	public GraphPuzzleMoveType MoveType { get; }
	public Guid FromNodeId { get; }
	public Guid ToNodeId { get; }

	/// <summary>
	/// For Couple/Uncouple: which cars are involved.
	/// For Move: the cars coupled to the locomotive, which move together.
	/// </summary>
	public IReadOnlyList<string> CarsInvolved { get; }

	/// <summary>
	/// Keeps a read-only view over the given list; the factories pass a fresh copy so callers
	/// cannot alter a recorded move afterwards.
	/// </summary>
	private GraphPuzzleMove(GraphPuzzleMoveType moveType, Guid fromNodeId, Guid toNodeId, List<string> carsInvolved) {
		MoveType = moveType;
		FromNodeId = fromNodeId;
		ToNodeId = toNodeId;
		CarsInvolved = carsInvolved.AsReadOnly();
	}

	public static GraphPuzzleMove CreateMove(
	Guid fromNodeId, Guid toNodeId, List<string> carsInvolved) {
		// Snapshots the coupled cars at creation time, since the caller's list may change as the
		// search continues.
		return new GraphPuzzleMove(
		GraphPuzzleMoveType.Move, fromNodeId, toNodeId,
		new List<string>(carsInvolved));
	}

	/// <summary>
	/// Couple and Uncouple happen in place, so the from and to nodes are both the locomotive's
	/// node.
	/// </summary>
	public static GraphPuzzleMove CreateCouple(Guid nodeId, List<string> carsToCouple) {
		return new GraphPuzzleMove(
		GraphPuzzleMoveType.Couple, nodeId, nodeId,
		new List<string>(carsToCouple));
	}

	public static GraphPuzzleMove CreateUncouple(Guid nodeId, List<string> carsToUncouple) {
		return new GraphPuzzleMove(
		GraphPuzzleMoveType.Uncouple, nodeId, nodeId,
		new List<string>(carsToUncouple));
	}
}
