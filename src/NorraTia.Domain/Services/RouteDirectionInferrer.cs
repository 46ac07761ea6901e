using NorraTia.Domain.Interfaces;
using NorraTia.Domain.Topology;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Services;

/// <summary>
/// Infers the direction of entry (BlockEnd: A/B) based on the physical adjacency
/// of the two blocks. A train arriving at the entered block's A end has DOE = A.
/// A train arriving at the entered block's B end has DOE = B.
///
/// The algorithm uses the adjacency of the entered block to determine which block lies on each
/// side of it. When a train arrives from a specific opposite block,
/// the entry end is the physical end of the entered block that adjoins that opposite.
///
/// Thread-safe: stateless.
/// </summary>
public sealed class DirectionOfEntryInferrer : IDirectionOfEntryInferrer
{
    /// <summary>
    /// Infers the direction of entry for a train entering block <paramref name="entered"/>
    /// having been previously in block <paramref name="previousBlockId"/>.
    ///
    /// <list type="bullet">
    ///   <item><description>If train arrived from end A side, doe = BlockEnd.A (0).</description></item>
    ///   <item><description>If train arrived from end B side, doe = BlockEnd.B (1).</description></item>
    ///   <item><description>If previous is not adjacent to either end, doe = null.</description></item>
    /// </list>
    /// </summary>
    public BlockEnd? Infer(BlockAdjacency entered, Guid previousBlockId)
    {
        // No previous block or same block -> first entry, no direction
        if (previousBlockId == Guid.Empty ||
            previousBlockId == entered.BlockId)
        {
            // An empty previous ID or re-entry into the same block gives no direction.
            return null;
        }

        // DOE = the physical end of the entered block that
        //   the train arrives AT from the previous block.
        // Check which end the train arrived from:
        //   Arrived at A end from A's neighbor -> doe = A
        //   Arrived at B end from B's neighbor -> doe = B
        bool arrivedFromAEnd = entered.EndAOppositeBlockId == previousBlockId;
        // Both ends are tested independently; if one block adjoins both ends, the A end wins
        // because it is checked first.
        bool arrivedFromBEnd = entered.EndBOppositeBlockId == previousBlockId;

        if (arrivedFromAEnd)
        {
            return BlockEnd.A;
        }
        else if (arrivedFromBEnd)
        {
            // A null opposite on either end never matches a real previous ID, so an unknown
            // neighbour falls through to null.
            return BlockEnd.B;
        }

        // Previous block is not adjacent to either end - first entry
        return null;
    }
}

/// <summary>
/// Represents the physical adjacency context for a block when determining DOE.
/// Contains the block identifiers on each physical side.
/// </summary>
/// <param name="BlockId">The ID of the block being entered.</param>
/// <param name="EndAEdgeId">The edge connected to the A end of the block.</param>
/// <param name="EndAOppositeBlockId">The block on the other side of the A-end edge (null if no opposite).</param>
/// <param name="EndBEdgeId">The edge connected to the B end of the block.</param>
/// <param name="EndBOppositeBlockId">The block on the other side of the B-end edge (null if no opposite).</param>
public readonly record struct BlockAdjacency(
    Guid BlockId,
    Guid EndAEdgeId,
    Guid? EndAOppositeBlockId,
    Guid EndBEdgeId,
    Guid? EndBOppositeBlockId);
