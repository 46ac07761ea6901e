// A stand-in replacing Syncfusion.Pdf.Grid: a table of header and data rows laid out in columns,
// its cells drawn (background, border, wrapped text) through the PDFsharp-backed PdfGraphics and
// carried on over new pages when it paginates.
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Grid;

public class PdfPaddings
{
    public PdfPaddings(float left, float right, float top, float bottom)
    {
        Left = left;
        Right = right;
        Top = top;
        Bottom = bottom;
    }
    internal float Left { get; }
    internal float Right { get; }
    internal float Top { get; }
    internal float Bottom { get; }
}

public class PdfGridStyle
{
    public PdfFont? Font { get; set; }
    public PdfBrush? BackgroundBrush { get; set; }
    public PdfBrush? TextBrush { get; set; }
    public PdfPaddings? CellPadding { get; set; }
}

public class PdfGridCell
{
    public object? Value { get; set; }
    public PdfGridStyle Style { get; } = new();
    public PdfStringFormat? StringFormat { get; set; }
}

public class PdfGridCellCollection
{
    private readonly PdfGrid _grid;
    private readonly List<PdfGridCell> _cells = [];

    internal PdfGridCellCollection(PdfGrid grid) => _grid = grid;

    public PdfGridCell this[int index]
    {
        get
        {
            while (_cells.Count < Math.Max(index + 1, _grid.Columns.Count))
                _cells.Add(new PdfGridCell());
            return _cells[index];
        }
    }
}

public class PdfGridRow
{
    internal PdfGridRow(PdfGrid grid) => Cells = new PdfGridCellCollection(grid);
    public PdfGridCellCollection Cells { get; }
    public PdfGridStyle Style { get; } = new();
    public float Height { get; set; }
}

public class PdfGridRowCollection
{
    private readonly PdfGrid _grid;
    private readonly List<PdfGridRow> _rows = [];

    internal PdfGridRowCollection(PdfGrid grid) => _grid = grid;

    public int Count => _rows.Count;
    public PdfGridRow this[int index] => _rows[index];

    public PdfGridRow Add()
    {
        var row = new PdfGridRow(_grid);
        _rows.Add(row);
        return row;
    }

    public PdfGridRow[] Add(int count) => Enumerable.Range(0, count).Select(_ => Add()).ToArray();

    internal IEnumerable<PdfGridRow> All => _rows;
}

public class PdfGridColumn
{
    public float Width { get; set; }
}

public class PdfGridColumnCollection
{
    private readonly List<PdfGridColumn> _columns = [];

    internal int Count => _columns.Count;
    public PdfGridColumn this[int index] => _columns[index];

    public void Add(int count)
    {
        for (var i = 0; i < count; i++)
            _columns.Add(new PdfGridColumn());
    }

    internal IEnumerable<PdfGridColumn> All => _columns;
}

public class PdfGridLayoutResult : PdfLayoutResult
{
    internal PdfGridLayoutResult(RectangleF bounds) : base(bounds) { }
}

public class PdfGrid
{
    private static readonly PdfPaddings DefaultPadding = new(2, 2, 2, 2);
    private static readonly PdfPen BorderPen = new(PdfBrushes.Black, 0.5f);
    private static PdfFont? _defaultFont;

    public PdfGrid()
    {
        Headers = new PdfGridRowCollection(this);
        Rows = new PdfGridRowCollection(this);
    }

    public PdfGridColumnCollection Columns { get; } = new();
    public PdfGridRowCollection Headers { get; }
    public PdfGridRowCollection Rows { get; }
    public PdfGridStyle Style { get; } = new();
    /// <summary>
    /// Never read in this stub, so a row that does not fit always moves whole to the next page,
    /// whereas Syncfusion splits the row across the page break when this is true.
    /// </summary>
    public bool AllowRowBreakAcrossPages { get; set; }
    public bool RepeatHeader { get; set; }

    /// <summary>Draws on the one page, with no format to carry it on to the next.</summary>
    public PdfGridLayoutResult Draw(PdfPage page, PointF location) =>
        Draw(page, location, new PdfLayoutFormat { Layout = PdfLayoutType.OnePage });

    public PdfGridLayoutResult Draw(PdfPage page, PointF location, PdfLayoutFormat format) =>
        Layout(page, page.Graphics, location.X, location.Y, 0, format);

    /// <summary>Draws in the rectangle's width; its height (0 here) leaves the rest of the page.</summary>
    public PdfGridLayoutResult Draw(PdfPage page, RectangleF bounds) =>
        Layout(page, page.Graphics, bounds.X, bounds.Y, bounds.Width, new PdfLayoutFormat());

    /// <summary>Draws on one surface only, with no page to carry on to.</summary>
    public PdfGridLayoutResult Draw(PdfGraphics graphics, PointF location) =>
        Layout(null, graphics, location.X, location.Y, 0, new PdfLayoutFormat { Layout = PdfLayoutType.OnePage });

    private PdfGridLayoutResult Layout(PdfPage? page, PdfGraphics graphics, float x, float y, float width, PdfLayoutFormat format)
    {
        var widths = ColumnWidths(width > 0 ? width : graphics.ClientSize.Width - x);
        var totalWidth = widths.Sum();
        var paginates = page is not null && format.Layout == PdfLayoutType.Paginate;
        var pageTop = format.PaginateBounds.Height > 0 ? format.PaginateBounds.Y : 0;
        float Limit() => format.PaginateBounds.Height > 0 ? format.PaginateBounds.Bottom : graphics.ClientSize.Height;
        var startY = y;
        var rowsOnPage = 0;

        foreach (var (row, isHeader) in Headers.All.Select(r => (r, true)).Concat(Rows.All.Select(r => (r, false))))
        {
            var height = RowHeight(row, widths);
            if (paginates && rowsOnPage > 0 && y + height > Limit())
            {
                page = page!.Document.Pages.After(page);
                graphics = page.Graphics;
                y = startY = pageTop;
                rowsOnPage = 0;
                if (RepeatHeader && !isHeader)
                {
                    foreach (var header in Headers.All)
                        y = DrawRow(graphics, header, widths, x, y);
                }
            }
            y = DrawRow(graphics, row, widths, x, y);
            rowsOnPage++;
        }
        return new PdfGridLayoutResult(new RectangleF(x, startY, totalWidth, y - startY));
    }

    /// <summary>Columns given a width keep it; the others share what is left.</summary>
    private float[] ColumnWidths(float available)
    {
        var columns = Columns.All.ToList();
        var open = columns.Count(c => c.Width <= 0);
        var share = open == 0 ? 0 : Math.Max(0, available - columns.Sum(c => Math.Max(0, c.Width))) / open;
        return columns.Select(c => c.Width > 0 ? c.Width : share).ToArray();
    }

    private PdfFont FontOf(PdfGridRow row, PdfGridCell cell) =>
        cell.Style.Font ?? row.Style.Font ?? Style.Font ?? (_defaultFont ??= new PdfStandardFont(PdfFontFamily.Helvetica, 8));

    private PdfPaddings PaddingOf(PdfGridCell cell) => cell.Style.CellPadding ?? Style.CellPadding ?? DefaultPadding;

    private float RowHeight(PdfGridRow row, float[] widths)
    {
        var height = row.Height;
        for (var i = 0; i < widths.Length; i++)
        {
            var cell = row.Cells[i];
            var font = FontOf(row, cell);
            var padding = PaddingOf(cell);
            var lines = font.Wrap(cell.Value?.ToString() ?? "", widths[i] - padding.Left - padding.Right).Count;
            height = Math.Max(height, lines * font.LineHeight + padding.Top + padding.Bottom);
        }
        return height;
    }

    private float DrawRow(PdfGraphics graphics, PdfGridRow row, float[] widths, float x, float y)
    {
        var height = RowHeight(row, widths);
        for (var i = 0; i < widths.Length; i++)
        {
            var cell = row.Cells[i];
            var padding = PaddingOf(cell);
            graphics.DrawRectangle(BorderPen, cell.Style.BackgroundBrush ?? row.Style.BackgroundBrush ?? Style.BackgroundBrush,
                x, y, widths[i], height);
            graphics.DrawString(cell.Value?.ToString() ?? "", FontOf(row, cell),
                cell.Style.TextBrush ?? row.Style.TextBrush ?? Style.TextBrush ?? PdfBrushes.Black,
                new RectangleF(x + padding.Left, y + padding.Top, widths[i] - padding.Left - padding.Right, height - padding.Top - padding.Bottom),
                cell.StringFormat);
            x += widths[i];
        }
        return y + height;
    }
}
