namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Represents the complete state of a graph puzzle at a point in time.
/// 
/// State includes:
/// - Each car's current node (which trackwork node it is on)
/// - The locomotive's current node
/// - Which cars are coupled to the locomotive
/// 
/// This is the vertex in the solver's search graph. Equality is structural:
/// two states are equal if every car is at the same node, the loco is at
/// the same node, and the same cars are coupled.
/// 
/// The hash code is computed once at construction time and cached, since
/// the solver may look up many states in its visited set.
/// </summary>
public sealed class GraphPuzzleState : IEquatable<GraphPuzzleState> {
	private readonly IReadOnlyDictionary<string, Guid> _carPositions;
	private readonly IReadOnlyList<string> _coupledCars;
	private readonly int _hashCode;

	public Guid LocomotiveNodeId { get; }
	public IReadOnlyDictionary<string, Guid> CarPositions => _carPositions;
	public IReadOnlyList<string> CoupledCars => _coupledCars;

	private GraphPuzzleState(
	Dictionary<string, Guid> carPositions,
	Guid locomotiveNodeId,
	List<string> coupledCars) {
		_carPositions = carPositions.AsReadOnly();
		LocomotiveNodeId = locomotiveNodeId;
		_coupledCars = coupledCars.AsReadOnly();
		_hashCode = ComputeHash();
	}

	public static GraphPuzzleState Create(
	Dictionary<string, Guid> carPositions,
	Guid locomotiveNodeId,
	List<string> coupledCars) {
		return new GraphPuzzleState(
		new Dictionary<string, Guid>(carPositions),
		locomotiveNodeId,
		new List<string>(coupledCars));
	}

	/// <summary>
	/// Get all cars present at a given node (coupled or not).
	/// </summary>
	public List<string> GetCarsOnNode(Guid nodeId) {
		var result = new List<string>();
		foreach (var (carId, carNodeId) in _carPositions) {
			if (carNodeId == nodeId) {
				result.Add(carId);
			}
		}
		return result;
	}

	/// <summary>
	/// Produce a new state by applying a move. Movement takes the locomotive
	/// (and any coupled cars) to a new node; Couple/Uncouple update the coupled set.
	/// </summary>
	public GraphPuzzleState ApplyMove(GraphPuzzleMove move) {
		var newPositions = new Dictionary<string, Guid>(_carPositions);
		var newCoupled = new List<string>(_coupledCars);
		Guid newLocoNode = LocomotiveNodeId;

		switch (move.MoveType) {
			case GraphPuzzleMoveType.Move:
				newLocoNode = move.ToNodeId;
				// Only coupled cars travel with the locomotive; uncoupled cars stay where they
				// are.
				foreach (var car in newCoupled) {
					newPositions[car] = move.ToNodeId;
				}
				break;

			case GraphPuzzleMoveType.Couple:
				foreach (var car in move.CarsInvolved) {
					// Coupling a car that is already coupled changes nothing, so the list never
					// holds duplicates.
					if (!newCoupled.Contains(car)) {
						newCoupled.Add(car);
					}
				}
				break;

			case GraphPuzzleMoveType.Uncouple:
				foreach (var car in move.CarsInvolved) {
					newCoupled.Remove(car);
				}
				break;
		}

		// Positions and coupled lists are new copies, so the source state is never mutated and
		// stays valid as a key in the visited set.
		return new GraphPuzzleState(newPositions, newLocoNode, newCoupled);
	}

	/// <summary>
	/// Count the cars whose current node differs from their target node.
	/// Cars without a known position are not counted.
	/// </summary>
	public int ComputeDisplacement(GraphPuzzleGoals goals) {
		int displaced = 0;
		// Only cars named in the goals count. For example, with goals for A and B, A misplaced and
		// B unknown, the result is 1.
		foreach (var (carId, targetNode) in goals.TargetPositions) {
			if (_carPositions.TryGetValue(carId, out var currentNode)
&& currentNode != targetNode) {
				displaced++;
			}
		}
		return displaced;
	}

	// ==================== Value Semantics ====================

	public bool Equals(GraphPuzzleState other) {
		if (other == null) {
			return false;
		}
		if (ReferenceEquals(this, other)) {
			return true;
		}

		// Hash mismatch = different state, fail fast.
		if (_hashCode != other._hashCode) {
			return false;
		}

		// Same locomotive position?
		if (LocomotiveNodeId != other.LocomotiveNodeId) {
			return false;
		}

		// Same number of coupled cars?
		if (_coupledCars.Count != other._coupledCars.Count) {
			return false;
		}

		// Same coupled car set? (order irrelevant)
		foreach (var car in _coupledCars) {
			if (!other._coupledCars.Contains(car)) {
				return false;
			}
		}

		// Same number of car positions?
		if (_carPositions.Count != other._carPositions.Count) {
			return false;
		}

		// Same positions for every car?
		foreach (var (carId, thisNode) in _carPositions) {
			if (!other._carPositions.TryGetValue(carId, out var otherNode)
|| otherNode != thisNode) {
				return false;
			}
		}

		return true;
	}

	public override bool Equals(object obj) {
		return Equals(obj as GraphPuzzleState);
	}

	public override int GetHashCode() {
		return _hashCode;
	}

	/// <summary>
	/// Compute a structural hash from loco position + car positions + coupled cars,
	/// in a deterministic order (cars sorted by key).
	/// </summary>
	private int ComputeHash() {
		var hash = new HashCode();
		hash.Add(LocomotiveNodeId);

		// Deterministic ordering — dictionary iteration order is not guaranteed.
		foreach (var (carId, nodeId) in _carPositions.OrderBy(kvp => kvp.Key, StringComparer.Ordinal)) {
			hash.Add(carId);
			hash.Add(nodeId);
		}

		// Coupled set is order-independent, but use a deterministic walk anyway for hash stability.
		foreach (var car in _coupledCars.OrderBy(c => c, StringComparer.Ordinal)) {
			hash.Add(car);
		}

		return hash.ToHashCode();
	}
}
