using Avalonia;

namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>
/// Camera over the grid (T02 §3.3 / §4). Zoom 0.05..16 wheel-clamped, mouse-anchored
/// <see cref="ZoomAt"/> keeping the cell under the cursor fixed, <see cref="ZoomToFit"/>,
/// screen↔layout maps, and <see cref="VisibleCells"/> by division. The three coordinate
/// maps agree exactly (adversarial §12.7): <c>LayoutToScreenMatrix</c> (passed to layer
/// renderers) equals <c>LayoutToScreen</c> about its origin, and
/// <c>ScreenToLayout(LayoutToScreen(p)) ≈ p</c> within float tolerance. All geometry is
/// expressed against the FIXED snapped cell size — the grid zooms, cells never resize
/// and <see cref="LayoutSize"/> is constant across zoom (adversarial §12.1/§12.6).
/// Not thread-safe (pinned UI).
/// </summary>
public sealed class TrackEditorViewport
{
    /// <summary>Creates a viewport for a grid of <paramref name="rows"/>×<paramref name="cols"/> cells.</summary>
    /// <param name="cellSize">The snapped layout cell edge length (<see cref="GridGeometry.SnapCellSize"/>).</param>
    public TrackEditorViewport(int rows, int cols, double cellSize)
    {
        if (rows < 0) throw new ArgumentOutOfRangeException(nameof(rows));
        if (cols < 0) throw new ArgumentOutOfRangeException(nameof(cols));
        // CellSize is the divisor in HitTest and VisibleCells, so it must be positive. Zero rows
        // or columns are allowed and make an empty grid.
        if (cellSize <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize));
        Rows = rows;
        Cols = cols;
        CellSize = cellSize;
    }

    /// <summary>Grid row count.</summary>
    public int Rows { get; }

    /// <summary>Grid column count.</summary>
    public int Cols { get; }

    /// <summary>The fixed snapped cell edge (layout px @100%).</summary>
    public double CellSize { get; }

    /// <summary>Applied zoom; starts at 1.0.</summary>
    public double Zoom { get; private set; } = 1.0;

    /// <summary>Screen X of layout x=0.</summary>
    public double OffsetX { get; private set; }

    /// <summary>Screen Y of layout y=0.</summary>
    public double OffsetY { get; private set; }

    /// <summary>Lower zoom clamp (spec: wheel 0.05).</summary>
    public double MinZoom { get; init; } = 0.05;

    /// <summary>Upper zoom clamp.</summary>
    public double MaxZoom { get; init; } = 16.0;

    /// <summary>Whole-grid layout size = <c>Cols·CellSize × Rows·CellSize</c>; constant across zoom.</summary>
    public Size LayoutSize => new(Cols * CellSize, Rows * CellSize);

    /// <summary>The affine handed to each layer's render (proven == maps about its origin).</summary>
    public Matrix LayoutToScreenMatrix => new(Zoom, 0, 0, Zoom, OffsetX, OffsetY);

    /// <summary>Maps a layout-space point to screen space.</summary>
    public Point LayoutToScreen(Point layoutPoint) =>
        new(layoutPoint.X * Zoom + OffsetX, layoutPoint.Y * Zoom + OffsetY);

    /// <summary>Maps a screen-space point to layout space.</summary>
    public Point ScreenToLayout(Point screenPoint) =>
        new((screenPoint.X - OffsetX) / Zoom, (screenPoint.Y - OffsetY) / Zoom);

    /// <summary>Cell <paramref name="row"/>,<paramref name="col"/> on screen (x = col, y = row).</summary>
    public Rect CellScreenRect(int row, int col)
    {
        Point origin = LayoutToScreen(new Point(col * CellSize, row * CellSize));
        double size = CellSize * Zoom;
        return new Rect(origin.X, origin.Y, size, size);
    }

    /// <summary>Pans the view by a screen-space delta (adversarial §6.2 PointerMoved pan).</summary>
    public void PanBy(Vector screenDelta)
    {
        OffsetX += screenDelta.X;
        OffsetY += screenDelta.Y;
    }

    /// <summary>Sets the zoom, clamped to <see cref="MinZoom"/>..<see cref="MaxZoom"/>; the offsets are left unchanged.</summary>
    public void SetZoom(double zoom) => Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);

    /// <summary>
    /// Zooms by <paramref name="factor"/> keeping the layout point under
    /// <paramref name="screenAnchor"/> fixed (adversarial §6.2 ZoomToFit/Wheel). After the
    /// call, <c>LayoutToScreen(anchorLayout)</c> still equals <paramref name="screenAnchor"/>
    /// (within float tolerance) even at the clamp, since the pivot is the cursor.
    /// </summary>
    public void ZoomAt(double factor, Point screenAnchor)
    {
        // A zero or negative factor throws instead of being clamped.
        if (factor <= 0) throw new ArgumentOutOfRangeException(nameof(factor));

        // This must be read before SetZoom, because ScreenToLayout divides by the old zoom.
        Point anchorLayout = ScreenToLayout(screenAnchor);
        SetZoom(Zoom * factor);
        // The offsets are recomputed from the clamped Zoom, so the anchor stays fixed even when
        // the factor is cut short. For example, with zoom 1, offset 0, an anchor at screen x 100
        // and factor 2, the new offset is 100 - 100·2 = -100, which maps layout 100 back to 100.
        OffsetX = screenAnchor.X - anchorLayout.X * Zoom;
        OffsetY = screenAnchor.Y - anchorLayout.Y * Zoom;
    }

    /// <summary>Zoom-to-fit / Home: fit the whole grid into <paramref name="screen"/>, centred.</summary>
    public void ZoomToFit(Size screen, double padding = 24)
    {
        // The floor of 1 keeps the ratio positive when the padding exceeds the screen.
        double availableWidth = Math.Max(1, screen.Width - 2 * padding);
        double availableHeight = Math.Max(1, screen.Height - 2 * padding);
        Size layout = LayoutSize;
        // An empty grid would divide by zero here, so zoom and offsets are left as they are.
        if (layout.Width <= 0 || layout.Height <= 0)
        {
            return;
        }

        SetZoom(Math.Min(availableWidth / layout.Width, availableHeight / layout.Height));
        // Centring uses the clamped Zoom. For example, screen 1000×600, padding 24 and layout
        // 2000×1000 give zoom min(952/2000, 552/1000) = 0.476, offset X (1000 - 952)/2 = 24 and
        // offset Y (600 - 476)/2 = 62.
        OffsetX = (screen.Width - layout.Width * Zoom) / 2.0;
        OffsetY = (screen.Height - layout.Height * Zoom) / 2.0;
    }

    /// <summary>
    /// Cell containing the screen point, or <c>null</c> outside the grid. The far edge of the
    /// last row/column (<c>Cols·CellSize</c> / <c>Rows·CellSize</c>) is exclusive and yields
    /// <c>null</c>.
    /// </summary>
    public (int Row, int Col)? HitTest(Point screenPoint)
    {
        Point layout = ScreenToLayout(screenPoint);
        if (layout.X < 0 || layout.Y < 0)
        {
            return null;
        }

        int col = (int)Math.Floor(layout.X / CellSize);
        int row = (int)Math.Floor(layout.Y / CellSize);
        // A column at Cols·CellSize floors to Cols, so the far edge yields null.
        if (row < 0 || col < 0 || row >= Rows || col >= Cols)
        {
            return null;
        }

        return (row, col);
    }

    /// <summary>
    /// Cells whose rect intersects <paramref name="screenBounds"/> by two divisions plus a
    /// margin, clamped to the grid (adversarial §6.2 VisibleCells). <see cref="CellRange.Empty"/>
    /// when the grid is empty or none of the bounds overlaps a valid cell (adversarial §12.2 E6).
    /// </summary>
    public CellRange VisibleCells(Rect screenBounds, int margin = 1)
    {
        // With no rows or columns, clamping would give max -1 and min 0.
        if (Rows == 0 || Cols == 0)
        {
            return CellRange.Empty;
        }

        Point topLeft = ScreenToLayout(screenBounds.TopLeft);
        Point bottomRight = ScreenToLayout(screenBounds.BottomRight);

        // Floor on both corners plus the margin takes in partly visible edge cells. For example,
        // with cell 20, zoom 1 and offset 0, bounds 0..100 give columns -1..6, clamped to 0..6.
        int minCol = (int)Math.Floor(topLeft.X / CellSize) - margin;
        int minRow = (int)Math.Floor(topLeft.Y / CellSize) - margin;
        int maxCol = (int)Math.Floor(bottomRight.X / CellSize) + margin;
        int maxRow = (int)Math.Floor(bottomRight.Y / CellSize) + margin;

        minCol = Math.Max(0, minCol);
        minRow = Math.Max(0, minRow);
        maxCol = Math.Min(Cols - 1, maxCol);
        maxRow = Math.Min(Rows - 1, maxRow);

        // When the bounds lie wholly off the grid, clamping leaves max below min.
        if (maxCol < minCol || maxRow < minRow)
        {
            return CellRange.Empty;
        }

        return new CellRange(MinRow: minRow, MinCol: minCol, MaxRow: maxRow, MaxCol: maxCol);
    }
}
