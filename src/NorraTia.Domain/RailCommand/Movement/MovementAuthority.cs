/*
 * Builds a train's movement authority by folding ops-log facts into an immutable record. Callers
 * pass null with the first fact, then the previous result with each later one. A Requested fact
 * must come first, and Granted is accepted only straight after it. Block allocations need a
 * granted authority, releases need a held block, and Completed or Revoked ends the authority from
 * any open state. Each accepted fact yields a new record from a with-expression, and each rejected
 * fact throws, so the caller keeps its prior state. UnallocatedAhead then reports which blocks in
 * the authority's order lie past the furthest one held or given back.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Movement;

/// <summary>
/// One ops-log fact about a movement authority, as read from the event payload.
/// </summary>
public sealed record MovementAuthorityFact
{
    public OperationsEventType EventType { get; init; }
    public Guid AuthorityId { get; init; }
    public Guid TrainId { get; init; }
    public IReadOnlyList<Guid> BlockOrder { get; init; } = [];
    /// <summary>
    /// Read only by Granted facts; a Requested fact's allocations are ignored, so a new authority
    /// starts holding nothing.
    /// </summary>
    public IReadOnlyList<Guid> AllocatedBlocks { get; init; } = [];
    public DetectionMode DetectionMode { get; init; }
    public AutomationLevel AutomationLevel { get; init; }
    public Guid? ReservedRouteId { get; init; }
    /// <summary>
    /// Read by BlockAllocated and BlockReleased facts, where null throws ArgumentException.
    /// </summary>
    public Guid? BlockId { get; init; }
    public string? Reason { get; init; }
}

/// <summary>
/// A train's authority over an ordered run of blocks. Immutable: <see cref="Apply"/> returns the
/// next state and leaves the given one untouched, so a rejected fact changes nothing.
/// </summary>
public sealed record MovementAuthority
{
    public Guid Id { get; init; }
    public Guid TrainId { get; init; }
    public MovementAuthorityStatus Status { get; init; }
    public IReadOnlyList<Guid> BlockOrder { get; init; } = [];
    /// <summary>
    /// Blocks currently held; Completed and Revoked empty it, while ReleasedBlocks keeps what was
    /// given back.
    /// </summary>
    public IReadOnlyList<Guid> AllocatedBlocks { get; init; } = [];

    /// <summary>Blocks already given back behind the train.</summary>
    public IReadOnlyList<Guid> ReleasedBlocks { get; init; } = [];
    public DetectionMode DetectionMode { get; init; }
    public AutomationLevel AutomationLevel { get; init; }
    public Guid? ReservedRouteId { get; init; }
    public string? Reason { get; init; }

    /// <summary>
    /// Apply throws for any fact against a terminal authority.
    /// </summary>
    public bool IsTerminal => Status is MovementAuthorityStatus.Completed or MovementAuthorityStatus.Revoked;

    /// <summary>
    /// Blocks in authority order beyond the furthest block held or released so far.
    /// </summary>
    public IEnumerable<Guid> UnallocatedAhead
    {
        get
        {
            // Index of the last BlockOrder entry that is held or released; it stays -1 when none
            // is, so the whole order counts as ahead.
            int furthest = -1;
            for (int i = 0; i < BlockOrder.Count; i++)
            {
                // With order [A,B,C,D], B held and A released, furthest ends at 1, so C and D are
                // ahead. With only C held, B lies behind furthest and is not listed.
                if (AllocatedBlocks.Contains(BlockOrder[i]) || ReleasedBlocks.Contains(BlockOrder[i]))
                    furthest = i;
            }

            return BlockOrder.Skip(furthest + 1);
        }
    }

    /// <summary>
    /// Applies one fact. A Requested fact creates the authority; every other fact needs an
    /// existing, non-terminal one. Throws <see cref="InvalidOperationException"/> for a transition
    /// out of order and <see cref="ArgumentException"/> for a block the authority does not cover.
    /// </summary>
    public static MovementAuthority Apply(MovementAuthority? existing, MovementAuthorityFact fact)
    {
        ArgumentNullException.ThrowIfNull(fact);

        // Requested is handled before the null and terminal checks because it is the only fact
        // allowed with no existing state.
        if (fact.EventType == OperationsEventType.MovementAuthorityRequested)
        {
            if (existing is not null)
                throw new InvalidOperationException($"Movement authority {fact.AuthorityId} already exists.");

            // ToList copies the fact's block order into a new list; AllocatedBlocks and
            // ReleasedBlocks start empty.
            return new MovementAuthority
            {
                Id = fact.AuthorityId,
                TrainId = fact.TrainId,
                Status = MovementAuthorityStatus.Requested,
                BlockOrder = fact.BlockOrder.ToList(),
                DetectionMode = fact.DetectionMode,
                AutomationLevel = fact.AutomationLevel,
                ReservedRouteId = fact.ReservedRouteId
            };
        }

        if (existing is null)
            throw new InvalidOperationException($"Movement authority {fact.AuthorityId} was never requested.");
        // A repeated Completed or Revoked fact also throws here.
        if (existing.IsTerminal)
            throw new InvalidOperationException($"Movement authority {existing.Id} is {existing.Status}.");

        switch (fact.EventType)
        {
            case OperationsEventType.MovementAuthorityGranted:
                // A second Granted fact throws, because the status has already left Requested.
                if (existing.Status != MovementAuthorityStatus.Requested)
                    throw new InvalidOperationException($"Movement authority {existing.Id} is already {existing.Status}.");
                // Every granted block is checked before the new state is built, so one block
                // outside the order rejects the whole grant.
                foreach (Guid block in fact.AllocatedBlocks)
                    existing.RequireInOrder(block);
                // Duplicates collapse, so [A,A,B] becomes [A,B]; a null route id in the fact keeps
                // the one from the request.
                return existing with
                {
                    Status = MovementAuthorityStatus.Granted,
                    AllocatedBlocks = fact.AllocatedBlocks.Distinct().ToList(),
                    ReservedRouteId = fact.ReservedRouteId ?? existing.ReservedRouteId
                };

            case OperationsEventType.MovementAuthorityBlockAllocated:
            {
                // Allocation is accepted from Granted or Active and always leaves the authority
                // Active.
                if (existing.Status == MovementAuthorityStatus.Requested)
                    throw new InvalidOperationException($"Movement authority {existing.Id} is not granted.");
                Guid block = RequireBlock(fact);
                existing.RequireInOrder(block);
                // Only blocks currently in AllocatedBlocks count as duplicates.
                if (existing.AllocatedBlocks.Contains(block))
                    throw new InvalidOperationException($"Block {block} is already allocated.");
                return existing with
                {
                    Status = MovementAuthorityStatus.Active,
                    AllocatedBlocks = existing.AllocatedBlocks.Append(block).ToList()
                };
            }

            case OperationsEventType.MovementAuthorityBlockReleased:
            {
                // No status check is made, so a Requested authority, which holds no blocks, throws
                // below; the status is left unchanged.
                Guid block = RequireBlock(fact);
                if (!existing.AllocatedBlocks.Contains(block))
                    throw new ArgumentException($"Block {block} is not held by authority {existing.Id}.", nameof(fact));
                // The block moves from AllocatedBlocks to the end of ReleasedBlocks, so
                // ReleasedBlocks keeps release order.
                return existing with
                {
                    AllocatedBlocks = existing.AllocatedBlocks.Where(b => b != block).ToList(),
                    ReleasedBlocks = existing.ReleasedBlocks.Append(block).ToList()
                };
            }

            // Accepted even from Requested; held blocks are dropped, while ReleasedBlocks and
            // BlockOrder are kept.
            case OperationsEventType.MovementAuthorityCompleted:
                return existing with { Status = MovementAuthorityStatus.Completed, AllocatedBlocks = [], Reason = fact.Reason };

            case OperationsEventType.MovementAuthorityRevoked:
                return existing with { Status = MovementAuthorityStatus.Revoked, AllocatedBlocks = [], Reason = fact.Reason };

            // Requested never reaches this switch, so every other event type ends up here.
            default:
                throw new ArgumentException($"{fact.EventType} is not a movement authority event.", nameof(fact));
        }
    }

    private static Guid RequireBlock(MovementAuthorityFact fact) =>
        fact.BlockId ?? throw new ArgumentException("The fact names no block.", nameof(fact));

    /// <summary>
    /// Checks only that the block appears somewhere in BlockOrder, not its position relative to
    /// held or released blocks.
    /// </summary>
    private void RequireInOrder(Guid block)
    {
        if (!BlockOrder.Contains(block))
            throw new ArgumentException($"Block {block} is outside authority {Id}'s order.", nameof(block));
    }
}
