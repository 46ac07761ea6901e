namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>A contiguous block of layout cells, inclusive on both ends (T02 §3.4).</summary>
/// <remarks>
/// The viewport reports visible geometry as a <see cref="CellRange"/>, and the layer
/// renderers request their static cache by it. Because two distinct rectangles can
/// describe the same block, this is a struct with VALUE equality (<c>record struct</c>)
/// — a renderer keyed by a <see cref="CellRange"/> must find its cache again even when
/// the viewport has since handed back an equal-but-distinct rectangle (T02 §6.1).
/// </remarks>
public readonly record struct CellRange(int MinRow, int MinCol, int MaxRow, int MaxCol)
{
    /// <summary>The empty range (<c>0,0 .. -1,-1</c>): no cells, <see cref="Contains"/> nothing.</summary>
    /// <remarks><c>default(CellRange)</c> is the single cell 0,0..0,0 rather than an empty
    /// range; the truly-empty range is this named property instead.</remarks>
    public static CellRange Empty => new(MinRow: 0, MinCol: 0, MaxRow: -1, MaxCol: -1);

    /// <summary>True for the empty range: reversed corners (max below min) or an inverted axis.</summary>
    public bool IsEmpty => MaxRow < MinRow || MaxCol < MinCol;

    /// <summary>Number of rows in the range (0 for an empty range).</summary>
    public int RowCount => IsEmpty ? 0 : MaxRow - MinRow + 1;

    /// <summary>Number of columns in the range (0 for an empty range).</summary>
    public int ColCount => IsEmpty ? 0 : MaxCol - MinCol + 1;

    /// <summary>Total cells the range covers (0 for an empty range).</summary>
    public int Count => RowCount * ColCount;

    /// <summary>True when <paramref name="row"/>/<paramref name="col"/> lies inside the range (never for an empty range).</summary>
    public bool Contains(int row, int col) =>
        !IsEmpty && row >= MinRow && row <= MaxRow && col >= MinCol && col <= MaxCol;
}
