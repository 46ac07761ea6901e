/*
 * Builds random car-shunting puzzles on a track graph and keeps only those the solver can finish.
 * Generate filters the car nodes, fixes the locomotive's node, then calls TryGeneratePuzzle up to
 * MaxAttempts times. All attempts share one Random, so each draws a fresh shuffle, and a seed
 * makes the whole run repeatable. A successful attempt samples disjoint start and goal nodes and
 * checks them with GraphPuzzleSolver within MaxSolveMoves. It then returns the initial state and
 * goals as compact JSON together with the solver's move count.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Topology;
using NorraTia.Domain.Topology.Algorithms;
using System.Text.Json;

namespace NorraTia.Application.Services.RailCommand;

public sealed class GraphPuzzleGenerator
{
    /// <summary>
    /// Node types that may hold a car start or goal; nodes of other types are only candidates for
    /// the locomotive.
    /// </summary>
    private static readonly HashSet<GraphNodeType> EligibleNodeTypes =
        new() { GraphNodeType.Station, GraphNodeType.Yard, GraphNodeType.Terminal };

    private readonly GraphPuzzleSolver _solver = new();

    public PuzzleGenerationResult Generate(TrackGraph graph, PuzzleGenerationOptions options)
    {
        var eligible = graph.Nodes
            .Where(n => EligibleNodeTypes.Contains(n.NodeType))
            .ToList();

        var requiredNodes = options.CarCount * 2; // each car needs a start and a distinct goal
        // For example, 3 cars need 6 eligible nodes, so a graph with 5 fails at once without any
        // solve attempt.
        if (eligible.Count < requiredNodes)
            return PuzzleGenerationResult.Failed(
                $"Insufficient eligible nodes: found {eligible.Count}, need at least {requiredNodes} " +
                $"for {options.CarCount} cars (each car needs a start and a different goal node).");

        var locoNodeId = ResolveLocomotiveNode(graph, options, eligible);
        if (locoNodeId is null)
            return PuzzleGenerationResult.Failed("Could not resolve locomotive start node. Specified node does not exist in the graph.");

        // Created once outside the loop so that retries continue the same random sequence instead
        // of repeating the first shuffle.
        var rng = options.Seed.HasValue ? new Random(options.Seed.Value) : new Random();

        for (var attempt = 0; attempt < options.MaxAttempts; attempt++)
        {
            var result = TryGeneratePuzzle(graph, options, eligible, locoNodeId.Value, rng);
            if (result is not null)
                return result;
        }

        return PuzzleGenerationResult.Failed(
            $"Failed to generate a solvable puzzle after {options.MaxAttempts} attempts.");
    }

    private PuzzleGenerationResult? TryGeneratePuzzle(
        TrackGraph graph,
        PuzzleGenerationOptions options,
        List<GraphNode> eligibleNodes,
        Guid locoNodeId,
        Random rng)
    {
        // Ordering by a random key gives a random permutation; the first CarCount nodes become
        // starts and the next CarCount become goals.
        var shuffled = eligibleNodes.OrderBy(_ => rng.Next()).ToList();

        // Each car picks a start AND a goal - disjoint across cars so no two cars collide
        // at the same target.
        var starts = shuffled.Take(options.CarCount).ToList();
        var goals = shuffled.Skip(options.CarCount).Take(options.CarCount).ToList();
        // Returning null makes Generate count this attempt as a failure and try again.
        if (goals.Count < options.CarCount) return null;

        var initialPositions = new Dictionary<string, Guid>();
        var targetPositions = new Dictionary<string, Guid>();
        for (var i = 0; i < options.CarCount; i++)
        {
            // Keys run car1, car2, …; the same key links a car's start and goal in both
            // dictionaries and in the serialized JSON.
            var carId = $"car{i + 1}";
            initialPositions[carId] = starts[i].Id;
            targetPositions[carId] = goals[i].Id;
        }

        // Defensive: can't happen with disjoint sampling.
        if (initialPositions.All(kvp => targetPositions[kvp.Key] == kvp.Value))
            return null;

        var initialState = GraphPuzzleState.Create(initialPositions, locoNodeId, new List<string>());
        var goals_ = GraphPuzzleGoals.Create(targetPositions);

        // A null result or an unsolvable one within MaxSolveMoves discards this layout, and
        // Generate retries with a new shuffle.
        var solution = _solver.Solve(initialState, goals_, graph, options.MaxSolveMoves);

        if (solution is null || !solution.IsSolvable)
            return null;

        var stateData = new PuzzleStateData
        {
            LocomotiveNodeId = locoNodeId,
            CarPositions = initialPositions
        };

        var goalsData = new PuzzleGoalsData
        {
            TargetPositions = targetPositions
        };

        var jsonOptions = new JsonSerializerOptions { WriteIndented = false };
        var stateJson = JsonSerializer.Serialize(stateData, jsonOptions);
        var goalsJson = JsonSerializer.Serialize(goalsData, jsonOptions);

        // The stored move count is the solver's count for this layout.
        return PuzzleGenerationResult.Succeeded(stateJson, goalsJson, solution.MoveCount, options.CarCount);
    }

    /// <summary>
    /// An explicit start node must exist in the graph, or null is returned and Generate fails.
    /// Otherwise the first node of a non-eligible type is chosen. If there is none, the first
    /// eligible node is used, and it may also be picked as a car start.
    /// </summary>
    private static Guid? ResolveLocomotiveNode(TrackGraph graph, PuzzleGenerationOptions options, List<GraphNode> eligibleNodes)
    {
        if (options.LocomotiveStartNode.HasValue)
        {
            var node = graph.GetNode(options.LocomotiveStartNode.Value);
            return node?.Id;
        }

        var nonEligible = graph.Nodes.Where(n => !EligibleNodeTypes.Contains(n.NodeType)).FirstOrDefault();
        if (nonEligible is null)
            return eligibleNodes.FirstOrDefault()?.Id;

        return nonEligible.Id;
    }
}
