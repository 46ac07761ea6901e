using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Hardware;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// A signal as the signal calculation engine knows it: the block it protects, the direction it
/// faces and the rule that sets its aspect. A distant signal mirrors its home signal.
/// </summary>
public class SignalRegistration
{
    public Guid SignalId { get; init; }
    public string ProtectingBlockId { get; init; } = string.Empty;
    public TrainDirection Direction { get; init; }
    public SignalingRule Rule { get; init; }
    public bool IsDistantSignal { get; init; }
    public Guid? AssociatedHomeSignalId { get; init; }
}

/// <summary>
/// Which block follows which, per direction of travel, for one layout.
/// </summary>
public class BlockAdjacencyGraph
{
    /// <summary>Block id → the next block id in each direction.</summary>
    public Dictionary<string, Dictionary<TrainDirection, string>> Adjacencies { get; init; } = new();

    /// <summary>
    /// Up to <paramref name="count"/> blocks beyond <paramref name="blockId"/> in the given
    /// direction, nearest first; fewer at the end of the line or where the chain loops back.
    /// </summary>
    public IReadOnlyList<string> GetBlocksAhead(string blockId, TrainDirection direction, int count)
    {
        var ahead = new List<string>();
        var current = blockId;
        while (ahead.Count < count
               && Adjacencies.TryGetValue(current, out var next)
               && next.TryGetValue(direction, out var nextBlock)
               && nextBlock != blockId && !ahead.Contains(nextBlock))
        {
            ahead.Add(nextBlock);
            current = nextBlock;
        }

        return ahead;
    }
}

/// <summary>
/// Layout-wide state a signal calculation pass reads: occupied and reserved blocks, active routes
/// by block and dispatcher holds by signal.
/// </summary>
public class SignalCalculationContext
{
    public Dictionary<string, bool> BlockOccupancy { get; init; } = new();
    public Dictionary<string, bool> BlockReservations { get; init; } = new();
    public Dictionary<string, Guid> ActiveRoutes { get; init; } = new();
    public Dictionary<Guid, bool> DispatcherHolds { get; init; } = new();
}

/// <summary>One signal whose aspect changed in a recalculation pass.</summary>
public class SignalAspectChange
{
    public Guid SignalId { get; init; }
    public SignalAspect PreviousAspect { get; init; }
    public SignalAspect NewAspect { get; init; }
    public string ProtectingBlockId { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}
