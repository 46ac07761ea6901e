namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// The goal of a graph puzzle: the node each named car must end on. Where the locomotive ends
/// and which cars stay coupled do not matter.
/// </summary>
public sealed class GraphPuzzleGoals {
	public IReadOnlyDictionary<string, Guid> TargetPositions { get; }

	private GraphPuzzleGoals(Dictionary<string, Guid> targetPositions) {
		TargetPositions = targetPositions.AsReadOnly();
	}

	public static GraphPuzzleGoals Create(Dictionary<string, Guid> targetPositions) {
		return new GraphPuzzleGoals(new Dictionary<string, Guid>(targetPositions));
	}

	/// <summary>
	/// True when every named car stands on its target; a car the state does not place fails.
	/// </summary>
	public bool IsSatisfied(GraphPuzzleState state) {
		foreach (var (carId, targetNode) in TargetPositions) {
			if (!state.CarPositions.TryGetValue(carId, out var currentNode) || currentNode != targetNode) {
				return false;
			}
		}
		return true;
	}
}
