/*
 * Sets an aspect for each signal from the occupancy of the nearest one or two block nodes
 * downstream of it. The edges become one directed adjacency map per call, and every signal runs
 * its own breadth-first search over that shared map. The signal shows Stop when no block is found
 * or the first block is occupied, Approach when only the second is occupied, and Clear otherwise.
 */
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Computes signal aspects based on block occupancy using a
/// block-look-ahead strategy.
/// </summary>
public sealed class SignalCalculationService : ISignalCalculationService
{
    public List<SignalCalculationResult> CalculateABS(
        IReadOnlyList<SignalNode> signals,
        IReadOnlyList<BlockNode> blocks,
        IReadOnlyList<SignalEdge> edges,
        IReadOnlyDictionary<Guid, bool> blockOccupancy)
    {
        var results = new List<SignalCalculationResult>();
        // Lets the search tell block nodes apart from the other nodes it passes through.
        var blockNodeIds = new HashSet<Guid>(blocks.Select(b => b.NodeId));

        // Build graph connectivity (directed, node => nodes ahead of it)
        var adjacency = BuildAdjacency(edges);

        foreach (var signal in signals)
        {
            var result = CalculateSignalAspect(signal, blockNodeIds, adjacency, blockOccupancy);
            results.Add(result);
        }

        return results;
    }

    private static Dictionary<Guid, List<Guid>> BuildAdjacency(
        IReadOnlyList<SignalEdge> edges)
    {
        var adj = new Dictionary<Guid, List<Guid>>();
        foreach (var e in edges)
        {
            // Target nodes also get an entry, so each node named by an edge has one. Edges run one
            // way only, so travel in both directions needs an edge for each.
            if (!adj.ContainsKey(e.SourceNodeId))
                adj[e.SourceNodeId] = [];
            if (!adj.ContainsKey(e.TargetNodeId))
                adj[e.TargetNodeId] = [];
            adj[e.SourceNodeId].Add(e.TargetNodeId);
        }
        return adj;
    }

    private static SignalCalculationResult CalculateSignalAspect(
        SignalNode signal,
        HashSet<Guid> blockNodeIds,
        Dictionary<Guid, List<Guid>> adjacency,
        IReadOnlyDictionary<Guid, bool> blockOccupancy)
    {
        // Find connected blocks (breadth-first), looking up to 2 blocks ahead
        var blocksAhead = FindBlocksAhead(signal.NodeId, blockNodeIds, adjacency, maxBlocks: 2);

        if (blocksAhead.Count == 0)
        {
            // No blocks ahead detected — default to Stop as a safe state
            return new SignalCalculationResult
            {
                SignalCellId = signal.CellId,
                CalculatedAspect = SignalAspect.Stop,
                Reason = "No blocks ahead — default to Stop",
            };
        }

        var firstId = blocksAhead[0];
        // A block with no occupancy entry counts as clear, not occupied.
        if (blockOccupancy.TryGetValue(firstId, out var firstOccupied) && firstOccupied)
        {
            return new SignalCalculationResult
            {
                SignalCellId = signal.CellId,
                CalculatedAspect = SignalAspect.Stop,
                Reason = "Block immediately ahead is occupied",
            };
        }

        // When only one block is reachable, this check is skipped and a clear first block yields
        // Clear.
        if (blocksAhead.Count >= 2)
        {
            var secondId = blocksAhead[1];
            if (blockOccupancy.TryGetValue(secondId, out var secondOccupied) && secondOccupied)
            {
                return new SignalCalculationResult
                {
                    SignalCellId = signal.CellId,
                    CalculatedAspect = SignalAspect.Approach,
                    Reason = "Block ahead is clear, but next block beyond is occupied",
                };
            }
        }

        return new SignalCalculationResult
        {
            SignalCellId = signal.CellId,
            CalculatedAspect = SignalAspect.Clear,
            Reason = "All blocks ahead are clear",
        };
    }

    /// <summary>
    /// BFS from a signal node, collecting up to <paramref name="maxBlocks"/> block nodes
    /// in order of proximity.
    /// </summary>
    private static List<Guid> FindBlocksAhead(
        Guid signalNodeId,
        HashSet<Guid> blockNodeIds,
        Dictionary<Guid, List<Guid>> adjacency,
        int maxBlocks)
    {
        var result = new List<Guid>();
        // Marking the signal's own node as visited keeps a loop back to it from being searched
        // again.
        var visited = new HashSet<Guid> { signalNodeId };
        var queue = new Queue<Guid>();

        if (adjacency.TryGetValue(signalNodeId, out var neighbors))
        {
            foreach (var neighbor in neighbors)
                queue.Enqueue(neighbor);
        }

        // Example: S→A(block)→J→B(block) dequeues A and records it, then passes through J without
        // counting it, then records B and stops, giving [A, B].
        while (queue.Count > 0 && result.Count < maxBlocks)
        {
            var current = queue.Dequeue();
            // A node reached by two paths can be queued twice before it is dequeued. The second
            // copy is dropped here.
            if (!visited.Add(current))
                continue;

            if (blockNodeIds.Contains(current))
            {
                result.Add(current);
                if (result.Count >= maxBlocks)
                    break;
            }

            // A recorded block is still expanded while fewer than maxBlocks have been found, so
            // the search can reach the block beyond it.
            if (!adjacency.TryGetValue(current, out var currentNeighbors))
                continue;

            foreach (var neighbor in currentNeighbors)
            {
                if (!visited.Contains(neighbor))
                    queue.Enqueue(neighbor);
            }
        }

        return result;
    }
}
