using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.Topology;

namespace NorraTia.Domain.RailCommand.Trains;

public sealed class TrainHandoffEngine : ITrainHandoffEngine
{
    public TrainHandoffResult Infer(
        Guid newlyOccupiedBlockId,
        TrackGraph graph,
        IReadOnlyDictionary<Guid, BlockState> blocks,
        IReadOnlyDictionary<Guid, TrainState> trains,
        Guid? crossCheckTrainId = null)
    {
        // A missing input degrades to Unknown rather than throwing, so callers always get a
        // result.
        if (graph == null || blocks == null || trains == null)
        {
            return TrainHandoffResult.Unknown;
        }

        if (graph.GetNode(newlyOccupiedBlockId) == null)
        {
            // The block isn't in this training layout's graph — nothing to infer against.
            return TrainHandoffResult.Unknown;
        }

        var candidates = new List<Candidate>();

        // North-star: direction-consistent surviving-cohort tiebreak. Restricting the walk to
        // predecessors excludes the (rare) ambiguous corridor where a block is directly
        // reachable along both the forward and lingering-reverse direction; the opposite-
        // direction neighbor case is the same ambiguity at a distance, carrying the speed-
        // ranking tiebreak discussed in the design doc's §Resolved design decisions.
        foreach (var sourceBlockId in FindDirectionConsistentSourceBlocks(graph, newlyOccupiedBlockId))
        {
            // A block can reach itself through a bidirectional edge or a cycle, so it is skipped
            // as its own source. Unknown, null, free, or train-less blocks contribute nothing.
            if (sourceBlockId == newlyOccupiedBlockId
                || !blocks.TryGetValue(sourceBlockId, out var sourceBlock)
                || sourceBlock == null
                || !sourceBlock.IsOccupied
                || sourceBlock.OccupyingTrainId is not { } occupyingTrainId)
            {
                continue;
            }

            // A train with no state is treated as stationary (speed 0). It stays a candidate but
            // ranks behind any moving train.
            var speed = trains.TryGetValue(occupyingTrainId, out var train) && train != null
                ? train.Speed
                : 0;

            candidates.Add(new Candidate(sourceBlockId, occupyingTrainId, speed));
        }

        if (candidates.Count == 0)
        {
            return TrainHandoffResult.Unknown;
        }

        var uniqueCandidateTrainIds = candidates.Select(c => c.TrainId).Distinct().ToList();
        // Several source blocks held by one train are not a conflict, so this reports a Handoff
        // rather than a MostProbable pick.
        if (uniqueCandidateTrainIds.Count == 1)
        {
            var uniqueTrainId = uniqueCandidateTrainIds[0];
            var bestBlockId = BestBlockFor(candidates);
            return TrainHandoffResult.Handoff(uniqueTrainId, bestBlockId, Disagrees(crossCheckTrainId, uniqueTrainId));
        }

        // North-star: speed-ranking tiebreak among competing trains. Each train is represented
        // by its fastest source block; trains believed to be in motion rank ahead of stationary
        // ones, then by speed. A single train at the top speed is the most probable source; a
        // tie at the top speed (including several stationary trains all at 0) leaves the
        // evidence genuinely ambiguous, to be resolved manually per the design doc.
        var orderedCandidates = candidates
            .GroupBy(c => c.TrainId)
            .Select(g => g.OrderByDescending(c => c.Speed).ThenBy(c => c.SourceBlockId).First())
            .OrderByDescending(c => c.Speed > 0)
            .ThenByDescending(c => c.Speed)
            .ToList();

        var top = orderedCandidates[0];
        // The count includes the top candidate itself. For example, speeds 30, 30 and 10 give 2,
        // so the result is Ambiguous, while 30, 10 gives 1.
        var tiedAtTopSpeed = orderedCandidates.Count(c => c.Speed == top.Speed);

        if (tiedAtTopSpeed > 1)
        {
            // Tie at the highest speed across competing trains: the design doc's fallback
            // also calls for surfacing a ranked candidate list, so the UI can present the
            // same evidence for manual resolution. BlockState's current shape can't store a
            // ranked candidate list, so this reports Ambiguous.
            return TrainHandoffResult.Ambiguous;
        }

        return TrainHandoffResult.MostProbable(top.TrainId, top.SourceBlockId, Disagrees(crossCheckTrainId, top.TrainId));
    }

    private static Guid BestBlockFor(IReadOnlyList<Candidate> candidates)
    {
        // This uses the same speed-then-id ordering as the multi-train branch, so the same
        // evidence picks the same block either way.
        return candidates
            .OrderByDescending(c => c.Speed)
            .ThenBy(c => c.SourceBlockId)
            .First()
            .SourceBlockId;
    }

    private static bool Disagrees(Guid? crossCheckTrainId, Guid inferredTrainId)
    {
        // Advisory only per the design doc — any conflicting cross-check train id flags it,
        // even one that isn't itself a candidate (a train with its own direct radio contact).
        return crossCheckTrainId is { } hint && hint != Guid.Empty && hint != inferredTrainId;
    }

    /// <summary>
    /// Walks Predecessors transitively outward from the newly occupied block, hopping through
    /// any non-Signal (intermediate track) neighbors until a Signal is reached — mirrors
    /// PropagationEngine.FindSourceSignals.
    /// </summary>
    private static List<Guid> FindDirectionConsistentSourceBlocks(TrackGraph graph, Guid newBlockId)
    {
        var found = new List<Guid>();
        // The start block is seeded as visited, so cycles and bidirectional edges cannot
        // re-enqueue it. Every node is expanded at most once.
        var visited = new HashSet<Guid> { newBlockId };
        var queue = new Queue<Guid>();
        queue.Enqueue(newBlockId);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            foreach (var neighbor in Predecessors(graph, current))
            {
                if (!visited.Add(neighbor))
                {
                    continue;
                }

                var node = graph.GetNode(neighbor);
                // An edge endpoint with no node in the graph is dropped, and the walk does not
                // continue through it.
                if (node == null)
                {
                    continue;
                }

                // The walk stops at Signals: a Signal is recorded but not expanded. So only the
                // nearest Signal on each path counts, and blocks behind it are never candidates.
                if (node.NodeType == GraphNodeType.SignalMast)
                {
                    found.Add(neighbor);
                }
                else
                {
                    queue.Enqueue(neighbor);
                }
            }
        }

        return found;
    }

    private static IEnumerable<Guid> Predecessors(TrackGraph graph, Guid node)
    {
        // This scans every edge per call, so the walk costs nodes visited times edge count. A
        // bidirectional edge counts in both directions.
        foreach (var edge in graph.Edges)
        {
            if (edge.TargetNodeId == node)
            {
                yield return edge.SourceNodeId;
            }
            else if (edge.IsBidirectional && edge.SourceNodeId == node)
            {
                yield return edge.TargetNodeId;
            }
        }
    }

    /// <summary>
    /// Speed is carried as an int. A speed of 0 covers both stationary trains and trains with
    /// unknown state.
    /// </summary>
    private readonly record struct Candidate(Guid SourceBlockId, Guid TrainId, int Speed);
}
