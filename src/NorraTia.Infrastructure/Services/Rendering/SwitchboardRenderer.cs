/*
 * Builds an SVG string for a switchboard panel. RenderToSvg writes a root element sized from the
 * grid dimensions and cell size, then a shared style block, an optional grid, and one group per
 * cell in a fixed paint order. Each cell group is moved to its grid position and may be rotated in
 * 45-degree steps. RenderCellShape fills the group by choosing a drawing method from the cell's
 * band, then a shape from its element type code. All shape methods draw in a local box from 0 to w
 * and 0 to h, and take most stroke colours and widths from the CSS classes in the style block.
 */
using System.Globalization;
using System.Text;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Services.Rendering;

/// <summary>
/// Renders switchboard panels to inline SVG. Each cell is drawn as a
/// stylised placeholder shape based on its element type code and band.
/// </summary>
public sealed class SwitchboardRenderer : ISwitchboardRenderer
{
    /// <summary>
    /// Shared invariant culture passed to string.Create, so fractional coordinates are always
    /// written with a dot whatever the thread's culture is, which is the number form SVG attributes
    /// expect.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Produces the complete markup in one pass over a single StringBuilder and keeps no state
    /// between calls. Throws ArgumentNullException when panel or options is null.
    /// </summary>
    public string RenderToSvg(SwitchboardPanelDto panel, SwitchboardRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(options);

        // The cell size is the side length of every square cell in SVG user units. The total size
        // is the grid count times that size, so a 12 by 8 grid at 40 gives 480 by 320.
        var cs = options.CellSize;
        int totalW = panel.GridWidth * cs;
        int totalH = panel.GridHeight * cs;

        var sb = new StringBuilder(4096);
        // Width, height and viewBox use the same numbers, so one user unit maps to one pixel at
        // natural size.
        sb.Append($@"<svg xmlns=""http://www.w3.org/2000/svg"" width=""{totalW}"" height=""{totalH}"" ");
        sb.Append($@"viewBox=""0 0 {totalW} {totalH}"" class=""switchboard-panel"" ");
        sb.Append($@"data-panel-id=""{panel.PanelId}"">");

        // The classes declared here supply stroke colour and width for most shapes. Shapes that
        // carry their own fill or stroke attributes do not depend on them.
        AppendStyleDefs(sb);

        // Drawn before any cell so the grid lines sit underneath, because later SVG elements paint
        // over earlier ones.
        if (options.ShowGrid)
            AppendGrid(sb, panel.GridWidth, panel.GridHeight, cs);

        // SVG paints in document order, so a higher ZIndex draws on top. Ties are broken by band,
        // row and column, which makes the output order repeatable. For example, two ZIndex 0 cells
        // in the same band at row 1, col 3 and row 1, col 2 emit col 2 first.
        foreach (var cell in panel.Cells
            .OrderBy(c => c.ZIndex)
            .ThenBy(c => c.Band)
            .ThenBy(c => c.Row)
            .ThenBy(c => c.Col))
        {
            AppendCell(sb, cell, cs, options);
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Emits one embedded style sheet holding the classes the shape methods refer to. Street
    /// strokes are wider (3) and display strokes thinner (1) than the rest (2). The block-segment
    /// rule tints the background rectangle that AppendCell adds for block segments.
    /// </summary>
    private static void AppendStyleDefs(StringBuilder sb)
    {
        sb.Append("<defs><style>");
        sb.Append(".switchboard-cell line, .switchboard-cell path { stroke-linecap: round; }");
        sb.Append(".track-stroke { stroke: #333; stroke-width: 2; fill: none; }");
        sb.Append(".signal-stroke { stroke: #c00; stroke-width: 2; fill: none; }");
        sb.Append(".sensor-stroke { stroke: #090; stroke-width: 2; fill: none; }");
        sb.Append(".control-stroke { stroke: #00c; stroke-width: 2; fill: none; }");
        sb.Append(".street-stroke { stroke: #666; stroke-width: 3; fill: none; }");
        sb.Append(".indicator-stroke { stroke: #c60; stroke-width: 2; fill: none; }");
        sb.Append(".display-stroke { stroke: #555; stroke-width: 1; fill: none; }");
        sb.Append(".block-segment rect.block-bg { fill: #ffe0b2; opacity: 0.4; }");
        sb.Append("</style></defs>");
    }

    /// <summary>
    /// Draws cols + 1 vertical and rows + 1 horizontal hairlines, so the outer border is included.
    /// With cols 3, rows 2 and cs 40 it gives vertical lines at x = 0, 40, 80 and 120, each 80
    /// long, and horizontal lines at y = 0, 40 and 80, each 120 long.
    /// </summary>
    private static void AppendGrid(StringBuilder sb, int cols, int rows, int cs)
    {
        sb.Append(@"<g class=""switchboard-grid"">");
        for (int r = 0; r <= cols; r++)
        {
            int x = r * cs;
            sb.Append(string.Create(Inv, $@"<line x1=""{x}"" y1=""0"" x2=""{x}"" y2=""{rows * cs}"" stroke=""#ddd"" stroke-width=""0.5""/>"));
        }
        for (int r = 0; r <= rows; r++)
        {
            int y = r * cs;
            sb.Append(string.Create(Inv, $@"<line x1=""0"" y1=""{y}"" x2=""{cols * cs}"" y2=""{y}"" stroke=""#ddd"" stroke-width=""0.5""/>"));
        }
        sb.Append("</g>");
    }

    /// <summary>
    /// Writes one g element per cell, carrying its identifiers as data attributes. The group is
    /// translated to the cell's grid corner, and the shape and label are drawn in local coordinates
    /// where the cell spans 0 to cs on both axes.
    /// </summary>
    private static void AppendCell(StringBuilder sb, SwitchboardCellDto cell, int cs, SwitchboardRenderOptions options)
    {
        // Column maps to x and row to y, so col 3, row 2 at cs 40 puts the cell's corner at (120,
        // 80).
        int x = cell.Col * cs;
        int y = cell.Row * cs;
        double cx = cs / 2d;
        double cy = cs / 2d;
        int w = cs;
        int h = cs;
        // The lower-cased band name feeds both the band CSS class and the data-band attribute.
        string band = cell.Band.ToString().ToLowerInvariant();

        string extraClass = "switchboard-cell band-" + band;
        if (cell.IsBlockSegment) extraClass += " block-segment";

        sb.Append($@"<g class=""{extraClass}""");
        sb.Append($@" data-cell-id=""{cell.CellId}""");
        sb.Append($@" data-col=""{cell.Col}""");
        sb.Append($@" data-row=""{cell.Row}""");
        sb.Append($@" data-element-type=""{cell.ElementTypeCode}""");
        sb.Append($@" data-band=""{band}""");
        sb.Append($@" data-elevation=""{cell.Elevation}""");
        // Graph node and edge ids are optional, and each attribute is written only when a value is
        // present.
        if (cell.GraphNodeId.HasValue)
            sb.Append($@" data-graph-node-id=""{cell.GraphNodeId.Value}""");
        if (cell.GraphEdgeId.HasValue)
            sb.Append($@" data-graph-edge-id=""{cell.GraphEdgeId.Value}""");

        // Orientation counts 45-degree steps. Zero or negative values get a plain translate with
        // no rotate.
        if (cell.Orientation > 0)
        {
            // Orientation 2 at cs 40 yields rotate(90,20,20), a quarter turn about the cell's own
            // centre. SVG applies the rightmost transform first, so the rotation happens in local
            // coordinates before the translate, and the cell stays in its grid square.
            var deg = cell.Orientation * 45;
            sb.Append(string.Create(Inv, $@" transform=""translate({x},{y}) rotate({deg},{cs / 2d},{cs / 2d})"""));
        }
        else
        {
            sb.Append(string.Create(Inv, $@" transform=""translate({x},{y})"""));
        }

        sb.Append('>');

        // Block segments get a full-cell background rectangle first, so the shape drawn next sits
        // above it. Its fill and opacity come from the block-segment rule in the style sheet.
        if (cell.IsBlockSegment)
            sb.Append(string.Create(Inv, $@"<rect class=""block-bg"" x=""0"" y=""0"" width=""{w}"" height=""{h}""/>"));

        RenderCellShape(sb, cell.ElementTypeCode, cell.Band, w, h);

        // Labels appear only when enabled and the name is non-empty. The text is centred
        // horizontally and placed 10 units below the cell's bottom edge, so it extends into the
        // row beneath. Because it is inside the group, it also turns with the cell's rotation.
        if (options.ShowLabels && !string.IsNullOrEmpty(cell.Name))
        {
            int labelY = h + 10;
            sb.Append(string.Create(Inv, $@"<text x=""{cx}"" y=""{labelY}"" text-anchor=""middle"" font-size=""8"" fill=""#333"">"));
            // Escaped so that characters such as & or < in the name do not break the surrounding
            // markup.
            sb.Append(EscapeXml(cell.Name));
            sb.Append("</text>");
        }

        sb.Append("</g>");
    }

    /// <summary>
    /// Dispatches on band first, and each band method then switches on the element type code. Any
    /// band whose enum value sorts before Detection gets the track geometry shapes, so this depends
    /// on the enum's numeric order. Indication ignores the code, and a band matching no branch gets
    /// a dashed placeholder inset by one unit.
    /// </summary>
    private static void RenderCellShape(StringBuilder sb, string elementTypeCode, SwitchboardBand band, int w, int h)
    {
        // Half width and half height give the cell centre, and the shapes below are positioned
        // relative to these values.
        double hw = w / 2d;
        double hh = h / 2d;

        if (band < SwitchboardBand.Detection)
            RenderGeometryShape(sb, elementTypeCode, w, h, hw, hh);
        else if (band == SwitchboardBand.Detection)
            RenderDetectionShape(sb, elementTypeCode, w, h, hw, hh);
        else if (band == SwitchboardBand.Signal)
            RenderSignalShape(sb, elementTypeCode, w, h, hw, hh);
        else if (band == SwitchboardBand.Safety)
            RenderSafetyShape(sb, elementTypeCode, w, h, hw, hh);
        else if (band == SwitchboardBand.Control)
            RenderControlShape(sb, elementTypeCode, w, h, hw, hh);
        else if (band == SwitchboardBand.Indication)
            RenderDisplayShape(sb, w, h, hw, hh);
        else if (band == SwitchboardBand.Connector)
            RenderConnectorShape(sb, elementTypeCode, w, h, hw, hh);
        else if (band == SwitchboardBand.Street)
            RenderStreetShape(sb, elementTypeCode, w, h, hw, hh);
        else
            sb.Append(string.Create(Inv, $@"<rect x=""1"" y=""1"" width=""{w - 2}"" height=""{h - 2}"" fill=""none"" stroke=""#999"" stroke-width=""1"" stroke-dasharray=""3,2""/>"));
    }

    /// <summary>
    /// Track shapes use the track-stroke class. Most run along the horizontal centre line, with
    /// branches leaving the centre toward a corner. At cs 40, turnout-left draws (0,20) to (40,20)
    /// plus (20,20) to (40,0). Unrecognised codes fall to a dashed placeholder.
    /// </summary>
    private static void RenderGeometryShape(StringBuilder sb, string code, int w, int h, double hw, double hh)
    {
        switch (code)
        {
            case "straight":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                break;

            case "curve":
                // Quadratic curve from the left mid-point to the top-right corner, with its
                // control point at the centre. At cs 40 this is M 0 20 Q 20 20 40 0.
                sb.Append(string.Create(Inv, $@"<path d=""M 0 {hh} Q {hw} {hh} {w} 0"" class=""track-stroke""/>"));
                break;

            case "stub":
                AppendLine(sb, 0, hh, hw, hh, "track-stroke");
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""2"" fill=""#333""/>"));
                break;

            case "turnout-left":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, hw, hh, w, 0, "track-stroke");
                break;

            case "turnout-right":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, hw, hh, w, h, "track-stroke");
                break;

            case "turnout-wye":
                AppendLine(sb, 0, hh, hw, hh, "track-stroke");
                AppendLine(sb, hw, hh, w, 0, "track-stroke");
                AppendLine(sb, hw, hh, w, h, "track-stroke");
                break;

            // Same three strokes as turnout-wye, except that the through line spans the full
            // width.
            case "turnout-three-way":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, hw, hh, w, 0, "track-stroke");
                AppendLine(sb, hw, hh, w, h, "track-stroke");
                break;

            // switch and special-switch share the turnout-left drawing.
            case "switch":
            case "special-switch":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, hw, hh, w, 0, "track-stroke");
                break;

            case "switch-crossover":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, 0, 0, w, h, "track-stroke");
                break;

            case "diamond-crossing":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                // The second track slants between 0.3 and 1.7 times half the width, which is 0.15w
                // to 0.85w. At cs 40 it runs from (6,0) to (34,40).
                AppendLine(sb, hw * 0.3, 0, hw * 1.7, h, "track-stroke");
                break;

            case "crossing-perpendicular":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, hw, 0, hw, h, "track-stroke");
                break;

            case "single-slip":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, 0, h, w, 0, "track-stroke");
                AppendLine(sb, hw, hh, w, 0, "track-stroke");
                break;

            case "double-slip":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, 0, 0, w, h, "track-stroke");
                AppendLine(sb, 0, h, w, 0, "track-stroke");
                break;

            case "junction-polarized":
            case "junction-switch":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                AppendLine(sb, hw, 0, hw, h, "track-stroke");
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""3"" fill=""#333""/>"));
                break;

            case "turntable":
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""{hw * 0.8}"" class=""track-stroke""/>"));
                AppendLine(sb, hw * 0.2, hh, hw * 1.8, hh, "track-stroke");
                break;

            case "transfer-table":
                sb.Append(string.Create(Inv, $@"<rect x=""{w * 0.1}"" y=""{h * 0.2}"" width=""{w * 0.8}"" height=""{h * 0.6}"" class=""track-stroke""/>"));
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                break;

            case "bridge":
            case "bridge-diagonal":
            case "bridge-vertical":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                // Short vertical ticks at 15% and 85% of the width, each reaching 20% of the
                // height above and below the centre line. At cs 40 they run from y 12 to 28.
                AppendLine(sb, w * 0.15, hh - h * 0.2, w * 0.15, hh + h * 0.2, "track-stroke");
                AppendLine(sb, w * 0.85, hh - h * 0.2, w * 0.85, hh + h * 0.2, "track-stroke");
                break;

            case "track-signal":
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                // The signal dot sits halfway between the top edge and the track line, so at cs 40
                // its cy is 10.
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh * 0.5}"" r=""3"" fill=""#c00""/>"));
                break;

            default:
                sb.Append(string.Create(Inv, $@"<rect x=""1"" y=""1"" width=""{w - 2}"" height=""{h - 2}"" fill=""none"" stroke=""#999"" stroke-width=""1"" stroke-dasharray=""3,2""/>"));
                break;
        }
    }

    /// <summary>
    /// block-marker draws a tinted band across the middle 40% of the cell with the track line on
    /// top. Any other code gets a small centred green square whose side is 0.6 of half the width.
    /// At cs 40 that square is 12 units wide and starts at (14,14).
    /// </summary>
    private static void RenderDetectionShape(StringBuilder sb, string code, int w, int h, double hw, double hh)
    {
        switch (code)
        {
            case "block-marker":
                sb.Append(string.Create(Inv, $@"<rect x=""0"" y=""{h * 0.3}"" width=""{w}"" height=""{h * 0.4}"" class=""indicator-stroke"" fill=""#ffe0b2""/>"));
                AppendLine(sb, 0, hh, w, hh, "track-stroke");
                break;

            default:
                double half = hw * 0.3;
                sb.Append(string.Create(Inv, $@"<rect x=""{hw - half}"" y=""{hh - half}"" width=""{half * 2}"" height=""{half * 2}"" class=""sensor-stroke"" fill=""#cfc""/>"));
                break;
        }
    }

    /// <summary>
    /// Signal heads are vertical stacks of circles whose positions follow the code.
    /// signal-hp0-hp1-hp2 and any unrecognised code share the two-lamp drawing with red over green.
    /// </summary>
    private static void RenderSignalShape(StringBuilder sb, string code, int w, int h, double hw, double hh)
    {
        switch (code)
        {
            case "signal-2-aspect":
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""{hw * 0.35}"" class=""signal-stroke"" fill=""#fcc""/>"));
                break;

            case "signal-3-aspect":
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh * 0.6}"" r=""{hw * 0.3}"" class=""signal-stroke"" fill=""#fcc""/>"));
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh * 1.4}"" r=""{hw * 0.3}"" class=""signal-stroke"" fill=""#ffc""/>"));
                break;

            case "signal-4-aspect":
                // Four-aspect lamps sit at a quarter, half and three-quarters of the height, each
                // with radius 0.22 of half the width.
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{h * 0.25}"" r=""{hw * 0.22}"" class=""signal-stroke"" fill=""#fcc""/>"));
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""{hw * 0.22}"" class=""signal-stroke"" fill=""#ffc""/>"));
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{h * 0.75}"" r=""{hw * 0.22}"" class=""signal-stroke"" fill=""#cfc""/>"));
                break;

            case "signal-hp0-hp1":
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""{hw * 0.35}"" class=""signal-stroke"" fill=""#fcc""/>"));
                // A 6-unit bar sits below the lamp, a quarter of the cell width beneath the
                // centre. At cs 40 it spans x 17 to 23 at y 30.
                AppendLine(sb, hw - 3, hh + hw * 0.5, hw + 3, hh + hw * 0.5, "signal-stroke");
                break;

            case "signal-hp0-hp1-hp2":
            default:
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh * 0.7}"" r=""{hw * 0.3}"" class=""signal-stroke"" fill=""#fcc""/>"));
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh * 1.3}"" r=""{hw * 0.3}"" class=""signal-stroke"" fill=""#cfc""/>"));
                break;
        }
    }

    /// <summary>
    /// flagman draws a post from the bottom edge up to the centre with a pennant pointing right.
    /// gate, crossing-gate and unrecognised codes get a centred cross.
    /// </summary>
    private static void RenderSafetyShape(StringBuilder sb, string code, int w, int h, double hw, double hh)
    {
        switch (code)
        {
            case "flagman":
                AppendLine(sb, hw, h, hw, hh, "indicator-stroke");
                // At cs 40 the pennant's points are (20,14), (32,20) and (20,26).
                sb.Append(string.Create(Inv, $@"<polygon points=""{hw},{hh - h * 0.15} {hw + w * 0.3},{hh} {hw},{hh + h * 0.15}"" fill=""#c60""/>"));
                break;

            case "gate":
            case "crossing-gate":
            default:
                AppendLine(sb, 0, hh, w, hh, "indicator-stroke");
                AppendLine(sb, hw, 0, hw, h, "indicator-stroke");
                break;
        }
    }

    /// <summary>
    /// Control elements are boxes or circles in the control-stroke colour. multi-object and
    /// unrecognised codes draw two nested squares.
    /// </summary>
    private static void RenderControlShape(StringBuilder sb, string code, int w, int h, double hw, double hh)
    {
        switch (code)
        {
            case "push-button":
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""{hw * 0.4}"" class=""control-stroke"" fill=""#ddf""/>"));
                break;

            case "toggle-switch":
            case "on-off-switch":
                sb.Append(string.Create(Inv, $@"<rect x=""{w * 0.2}"" y=""{h * 0.3}"" width=""{w * 0.6}"" height=""{h * 0.4}"" rx=""3"" class=""control-stroke"" fill=""#ddf""/>"));
                break;

            case "route":
                sb.Append(string.Create(Inv, $@"<rect x=""{w * 0.1}"" y=""{h * 0.1}"" width=""{w * 0.8}"" height=""{h * 0.8}"" class=""control-stroke"" fill=""#eef""/>"));
                AppendLine(sb, w * 0.2, hh, w * 0.8, hh, "control-stroke");
                break;

            case "turntable-ctrl":
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""{hw * 0.5}"" class=""control-stroke"" fill=""#ddf""/>"));
                sb.Append(string.Create(Inv, $@"<circle cx=""{hw}"" cy=""{hh}"" r=""{hw * 0.15}"" fill=""#00c""/>"));
                break;

            case "multi-object":
            default:
                // At cs 40 the outer square is 28 wide starting at 6, and the inner square is 20
                // wide starting at 10.
                sb.Append(string.Create(Inv, $@"<rect x=""{w * 0.15}"" y=""{h * 0.15}"" width=""{w * 0.7}"" height=""{h * 0.7}"" class=""control-stroke"" fill=""#eef""/>"));
                sb.Append(string.Create(Inv, $@"<rect x=""{w * 0.25}"" y=""{h * 0.25}"" width=""{w * 0.5}"" height=""{h * 0.5}"" class=""control-stroke""/>"));
                break;
        }
    }

    /// <summary>
    /// The element code is not used here, so every indication cell is the same light box inset one
    /// unit from each edge.
    /// </summary>
    private static void RenderDisplayShape(StringBuilder sb, int w, int h, double hw, double hh)
    {
        sb.Append(string.Create(Inv, $@"<rect x=""1"" y=""1"" width=""{w - 2}"" height=""{h - 2}"" class=""display-stroke"" fill=""#f9f9f9""/>"));
    }

    /// <summary>
    /// off-page-connector is a diamond touching the mid-point of each edge. panel-connector and
    /// unrecognised codes draw a pentagon pointing right, which at cs 40 has points 0,8 28,8 40,20
    /// 28,32 0,32.
    /// </summary>
    private static void RenderConnectorShape(StringBuilder sb, string code, int w, int h, double hw, double hh)
    {
        switch (code)
        {
            case "off-page-connector":
                sb.Append(string.Create(Inv, $@"<polygon points=""{hw},0 {w},{hh} {hw},{h} 0,{hh}"" class=""display-stroke"" fill=""#f0f0f0""/>"));
                break;

            case "panel-connector":
            default:
                sb.Append(string.Create(Inv, $@"<polygon points=""0,{h * 0.2} {w * 0.7},{h * 0.2} {w},{hh} {w * 0.7},{h * 0.8} 0,{h * 0.8}"" class=""display-stroke"" fill=""#e8e8e8""/>"));
                break;
        }
    }

    /// <summary>
    /// Street shapes follow the track shapes but use the wider street-stroke class. Several
    /// junction codes share one cross drawing. Unrecognised codes fall back to a straight line
    /// rather than the dashed placeholder.
    /// </summary>
    private static void RenderStreetShape(StringBuilder sb, string code, int w, int h, double hw, double hh)
    {
        switch (code)
        {
            case "street-straight":
                AppendLine(sb, 0, hh, w, hh, "street-stroke");
                break;

            case "street-curve":
                sb.Append(string.Create(Inv, $@"<path d=""M 0 {hh} Q {hw} {hh} {w} 0"" class=""street-stroke""/>"));
                break;

            case "street-left":
                AppendLine(sb, 0, hh, w, hh, "street-stroke");
                AppendLine(sb, hw, hh, w, 0, "street-stroke");
                break;

            case "street-right":
                AppendLine(sb, 0, hh, w, hh, "street-stroke");
                AppendLine(sb, hw, hh, w, h, "street-stroke");
                break;

            case "street-y":
                AppendLine(sb, 0, hh, hw, hh, "street-stroke");
                AppendLine(sb, hw, hh, w, 0, "street-stroke");
                AppendLine(sb, hw, hh, w, h, "street-stroke");
                break;

            case "street-triple":
                AppendLine(sb, 0, hh, w, hh, "street-stroke");
                AppendLine(sb, hw, hh, w, 0, "street-stroke");
                AppendLine(sb, hw, hh, w, h, "street-stroke");
                break;

            case "street-junction":
            case "street-switch":
            case "street-junction-double":
            case "street-junction-single":
            case "street-junction-left":
            case "street-junction-right":
            case "street-junction-t":
                AppendLine(sb, 0, hh, w, hh, "street-stroke");
                AppendLine(sb, hw, 0, hw, h, "street-stroke");
                break;

            case "street-pair-2":
                // Two parallel lines at 35% and 65% of the height, which is y = 14 and 26 at cs
                // 40.
                AppendLine(sb, 0, h * 0.35, w, h * 0.35, "street-stroke");
                AppendLine(sb, 0, h * 0.65, w, h * 0.65, "street-stroke");
                break;

            case "street-bridge-railroad":
            case "street-bridge-vertical":
                AppendLine(sb, 0, hh, w, hh, "street-stroke");
                AppendLine(sb, w * 0.15, hh - h * 0.2, w * 0.15, hh + h * 0.2, "street-stroke");
                AppendLine(sb, w * 0.85, hh - h * 0.2, w * 0.85, hh + h * 0.2, "street-stroke");
                break;

            // The crossing mixes classes: the street runs horizontally and the track vertically.
            case "street-railroad-crossing":
                AppendLine(sb, 0, hh, w, hh, "street-stroke");
                AppendLine(sb, hw, 0, hw, h, "track-stroke");
                break;

            default:
                AppendLine(sb, 0, hh, w, hh, "street-stroke");
                break;
        }
    }

    /// <summary>
    /// Shared helper for straight strokes. Its coordinates are doubles formatted with the invariant
    /// culture, so fractional positions are written with a dot.
    /// </summary>
    private static void AppendLine(StringBuilder sb, double x1, double y1, double x2, double y2, string cssClass)
    {
        sb.Append(string.Create(Inv, $@"<line x1=""{x1}"" y1=""{y1}"" x2=""{x2}"" y2=""{y2}"" class=""{cssClass}""/>"));
    }

    /// <summary>
    /// &amp; is replaced first so that the ampersands added by the later replacements are not
    /// escaped twice. For example, "A&lt;B" becomes "A&amp;lt;B", not "A&amp;amp;lt;B".
    /// </summary>
    private static string EscapeXml(string text) =>
        text.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
}
