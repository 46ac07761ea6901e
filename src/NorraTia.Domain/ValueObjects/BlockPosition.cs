using BlockEnd = NorraTia.Domain.Enums.RailCommand.BlockEnd;

namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Where on a block a consist is parked.
/// StartOffset is a [0..1] fraction of the block's length, measured FROM the named End.
/// So <c>End = A, StartOffset = 0</c> means the consist's leading end is at the block's
/// A end; <c>End = A, StartOffset = 0.5</c> means the leading end is in the middle of the block.
/// </summary>
public readonly record struct BlockPosition
{
    /// <summary>Which end of the block the anchor is measured from.</summary>
    public BlockEnd End { get; }

    /// <summary>Fractional offset [0..1] from the named End. 0 = at the end; 1 = at the other end.</summary>
    public decimal StartOffset { get; }

    /// <summary>
    /// Private, so the range check in Create can't be bypassed through a constructor. Flip reuses
    /// an offset that has already been validated.
    /// </summary>
    private BlockPosition(BlockEnd end, decimal startOffset)
    {
        End = end;
        StartOffset = startOffset;
    }

    /// <summary>Validated factory — throws if <paramref name="startOffset"/> is outside [0..1].</summary>
    public static BlockPosition Create(BlockEnd end, decimal startOffset)
    {
        // Both bounds are inclusive: 0 and 1 are accepted, while -0.01 and 1.01 throw.
        if (startOffset < 0m || startOffset > 1m)
            throw new ArgumentOutOfRangeException(nameof(startOffset),
                startOffset, "StartOffset must be in [0, 1].");
        return new BlockPosition(end, startOffset);
    }

    /// <summary>
    /// Returns a position on the OPPOSITE block end, preserving fractional offset.
    /// </summary>
    public BlockPosition Flip() => new(
        End == BlockEnd.A ? BlockEnd.B : BlockEnd.A,
        StartOffset);
}
