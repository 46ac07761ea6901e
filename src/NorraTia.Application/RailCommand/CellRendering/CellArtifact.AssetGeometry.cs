using System.Text;

using Microsoft.AspNetCore.Components;

using NorraTia.Domain.Enums.RailCommand;
using NorraTia.RailCommand.Rendering;

namespace NorraTia.Application.RailCommand.CellRendering;

public static partial class CellArtifact
{
    /// <summary>
    /// Path: code-based rendering for RailCommand switchboard cells.
    /// Adding a new asset style = adding one static method here + a switch case.
    /// </summary>
    public static MarkupString RenderCrossing(string code, CellRenderContext ctx)
    {
        var s = ctx.CellSize;
        var mid = s / 2f;
        return code switch
        {
            "diamond-crossing"     => RenderDiamondCrossing(s, mid, ctx),
            "crossing-perpendicular" => RenderCrossingPerpendicular(s, mid, ctx),
            "single-slip"          => RenderSingleSlip(s, mid, ctx),
            "double-slip"          => RenderDoubleSlip(s, mid, ctx),
            "junction-polarized"   => RenderJunctionPolarized(s, mid, ctx),
            "junction-switch"      => RenderJunctionSwitch(s, mid, ctx),
            _ => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>"),
        };
    }

    // ========================================================================
    // Crossing (X / crossing)
    // ========================================================================
    private static MarkupString RenderDiamondCrossing(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        const string c = "#c0c0c0";
        const string r = "#333";
        float m = s * 0.22f;
        // Both rails run past the cell edges by m on each side, so the tracks reach into
        // neighbouring cells. For example, s=40 gives m=8.8, and the horizontal rail spans
        // x=-8.8..48.8.
        sb.Append($"<line x1=\"{F(-m)}\" y1=\"{F(mid)}\" x2=\"{F(s + m)}\" y2=\"{F(mid)}\" stroke=\"{c}\" stroke-width=\"3\"/>");
        // This diagonal goes from the lower-left to the upper-right beyond the corners. It passes
        // through (mid, mid) and so crosses the horizontal rail at the cell centre.
        sb.Append($"<line x1=\"{F(-m)}\" y1=\"{F(s + m)}\" x2=\"{F(s + m)}\" y2=\"{F(-m)}\" stroke=\"{c}\" stroke-width=\"3\"/>");
        float d = s * 0.05f;
        float o = s * 0.09f;
        // Four rivet dots sit diagonally around the centre at ±o. For example, s=40 gives o=3.6
        // and radius 2.
        sb.Append($"<circle cx=\"{F(mid - o)}\" cy=\"{F(mid - o)}\" r=\"{F(d)}\" fill=\"{r}\" stroke=\"none\"/>");
        sb.Append($"<circle cx=\"{F(mid + o)}\" cy=\"{F(mid - o)}\" r=\"{F(d)}\" fill=\"{r}\" stroke=\"none\"/>");
        sb.Append($"<circle cx=\"{F(mid - o)}\" cy=\"{F(mid + o)}\" r=\"{F(d)}\" fill=\"{r}\" stroke=\"none\"/>");
        sb.Append($"<circle cx=\"{F(mid + o)}\" cy=\"{F(mid + o)}\" r=\"{F(d)}\" fill=\"{r}\" stroke=\"none\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderCrossingPerpendicular(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        const string c = "#c0c0c0";
        const string r = "#333";
        float o = s * 0.06f;
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{c}\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"{c}\" stroke-width=\"3\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(o)}\" fill=\"{r}\" stroke=\"none\"/>");
        return new MarkupString(sb.ToString());
    }

    // ========================================================================
    // Slip (single / double)
    // ========================================================================
    private static MarkupString RenderSingleSlip(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        const string c = "#c0c0c0";
        string indicator;
        if (!ctx.IsOperateMode)
            indicator = "#4488cc";
        else
        {
            // Any position other than Normal, including unset or unrecognised values, shows the
            // reverse colour.
            var ts = ctx.TurnoutState;
            indicator = ts == TurnoutPosition.Normal ? "#44cc44" : "#cccc44";
        }

        // The diverging rail's end offset is 0.55 of half the cell. For example, s=40 gives inset
        // 11, so the diagonal runs from y=31 at the left edge to y=9 at the right.
        float inset = mid * 0.55f;
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{c}\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid + inset)}\" x2=\"{F(s)}\" y2=\"{F(mid - inset)}\" stroke=\"{c}\" stroke-width=\"3\"/>");
        // The dashed curve starts halfway down the diagonal and bends through the centre onto the
        // straight rail. It shows the slip route.
        sb.Append($"<path d=\"M{F(s * 0.25f)},{F(mid + inset * 0.5f)} Q{F(mid)},{F(mid)} {F(s * 0.75f)},{F(mid)}\" stroke=\"{c}\" stroke-width=\"2\" fill=\"none\" stroke-dasharray=\"2,2\"/>");
        // The outline comes from LightenColor. It only has a distinct shade for the four listed
        // fills; any other fill gets a white outline.
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.07f)}\" fill=\"{indicator}\" stroke=\"{LightenColor(indicator)}\" stroke-width=\"1\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderDoubleSlip(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        const string c = "#c0c0c0";
        string indicator;
        if (!ctx.IsOperateMode)
            indicator = "#4488cc";
        else
        {
            var ts = ctx.TurnoutState;
            indicator = ts == TurnoutPosition.Normal ? "#44cc44" : "#cccc44";
        }

        float inset = mid * 0.55f;
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{c}\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid + inset)}\" x2=\"{F(s)}\" y2=\"{F(mid - inset)}\" stroke=\"{c}\" stroke-width=\"3\"/>");
        sb.Append($"<path d=\"M{F(s * 0.25f)},{F(mid + inset * 0.5f)} Q{F(mid)},{F(mid)} {F(s * 0.75f)},{F(mid)}\" stroke=\"{c}\" stroke-width=\"2\" fill=\"none\" stroke-dasharray=\"2,2\"/>");
        // This curve mirrors the previous one on the upper side, giving the second slip route of a
        // double slip.
        sb.Append($"<path d=\"M{F(s * 0.25f)},{F(mid)} Q{F(mid)},{F(mid)} {F(s * 0.75f)},{F(mid - inset * 0.5f)}\" stroke=\"{c}\" stroke-width=\"2\" fill=\"none\" stroke-dasharray=\"2,2\"/>");
        float dr = s * 0.065f;
        // The two indicators are shifted 0.15 of the inset toward the diagonal, so each one sits
        // between its slip curve and the straight rail.
        sb.Append($"<circle cx=\"{F(s * 0.3f)}\" cy=\"{F(mid + inset * 0.15f)}\" r=\"{F(dr)}\" fill=\"{indicator}\" stroke=\"{LightenColor(indicator)}\" stroke-width=\"1\"/>");
        sb.Append($"<circle cx=\"{F(s * 0.7f)}\" cy=\"{F(mid - inset * 0.15f)}\" r=\"{F(dr)}\" fill=\"{indicator}\" stroke=\"{LightenColor(indicator)}\" stroke-width=\"1\"/>");
        return new MarkupString(sb.ToString());
    }

    // ========================================================================
    // PolarizedSwitch (polarized turnout)
    // ========================================================================
    private static MarkupString RenderJunctionPolarized(
        float s, float mid, CellRenderContext ctx)
    {
        var sb    = new StringBuilder();
        const string bg = "#c0c0c0";
        // Design mode uses neutral grey. LightenColor has no entry for "#888", so it would outline
        // in white.
        string latchColor = ctx.IsOperateMode ? "#cc4444" : "#888";

        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{bg}\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"{bg}\" stroke-width=\"3\"/>");
        // The white cross drawn over the dot is the latch symbol. It is sized at ±0.05s, so it
        // stays inside the 0.1s dot.
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.1f)}\" fill=\"{latchColor}\" stroke=\"#fff\" stroke-width=\"1.5\"/>");
        sb.Append($"<line x1=\"{F(mid - s * 0.05f)}\" y1=\"{F(mid)}\" x2=\"{F(mid + s * 0.05f)}\" y2=\"{F(mid)}\" stroke=\"#fff\" stroke-width=\"1.5\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid - s * 0.05f)}\" x2=\"{F(mid)}\" y2=\"{F(mid + s * 0.05f)}\" stroke=\"#fff\" stroke-width=\"1.5\"/>");
        return new MarkupString(sb.ToString());
    }

    // ========================================================================
    // Junction (nomally open)
    // ========================================================================
    private static MarkupString RenderJunctionSwitch(
        float s, float mid, CellRenderContext ctx)
    {
        var sb    = new StringBuilder();
        const string bg = "#c0c0c0";
        // Uses the same blue as the slip indicators in design mode, so LightenColor yields the
        // matching light blue outline.
        string dotColor = ctx.IsOperateMode ? "#4488cc" : "#888";

        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{bg}\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"{bg}\" stroke-width=\"3\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.1f)}\" fill=\"{dotColor}\" stroke=\"{LightenColor(dotColor)}\" stroke-width=\"1.5\"/>");
        return new MarkupString(sb.ToString());
    }

    // ========================================================================
    // Top-level dispatcher
    // Routes by Band, then delegates to the per-band RenderXxx method.
    // ========================================================================
    public static MarkupString Render(string code, SwitchboardBand band, CellRenderContext ctx) => band switch
    {
        SwitchboardBand.TrackGeometry   => RenderTrackGeometry(code, ctx),
        SwitchboardBand.Turnout         => RenderTurnout(code, ctx),
        SwitchboardBand.Crossings       => RenderCrossing(code, ctx),
        SwitchboardBand.Structures      => RenderStructure(code, ctx),
        SwitchboardBand.DetectionBlocks => RenderDetection(code, ctx),
        SwitchboardBand.Signals         => RenderSignal(code, ctx),
        SwitchboardBand.Safety          => RenderSafety(code, ctx),
        SwitchboardBand.Control         => RenderControl(code, ctx),
        SwitchboardBand.Display         => RenderDisplay(code, ctx),
        SwitchboardBand.Connectors      => RenderConnector(code, ctx),
        SwitchboardBand.Street          => RenderStreet(code, ctx),
        SwitchboardBand.Building        => RenderBuilding(code, ctx),
        SwitchboardBand.Facility        => RenderFacility(code, ctx),
        SwitchboardBand.Scenery         => RenderScenery(code, ctx),
        SwitchboardBand.Special         => RenderSpecial(code, ctx),
        SwitchboardBand.Panel           => RenderPanel(code, ctx),
        _ => RenderSpecial("unknown", ctx),
    };

    /// <summary>
    /// All coordinates pass through the shared formatter so the numbers in the markup are written
    /// consistently.
    /// </summary>
    private static string F(float v) => SvgGeometryWriter.Format(v);

    /// <summary>Light variant of a color for indicator outlines over dark track.</summary>
    private static string LightenColor(string hex) => hex switch
    {
        "#44cc44" => "#66ee66",
        "#cccc44" => "#eeee66",
        "#cc4444" => "#ee6666",
        "#4488cc" => "#6ab0ff",
        _         => "#ffffff",
    };

    /// <summary>
    /// Path: code-based rendering for RailCommand detection cells.
    /// Block renders as multi-cell background highlight; others render inside a single cell.
    /// </summary>
    public static MarkupString RenderDetection(string code, CellRenderContext ctx)
    {
        var s = ctx.CellSize;
        var mid = s / 2f;
        // A multi-cell "block-marker" is routed to the full block drawing before the switch.
        // Otherwise the switch would always draw the single-cell marker, so this check has to stay
        // ahead of it.
        if (code == "block-marker" && (ctx.SpanWidth > 1 || ctx.SpanHeight > 1))
            return RenderBlock(s, mid, ctx);
        return code switch
        {
            "block-marker"      => RenderBlockMarker(s, mid, ctx),
            "feedback-contact"  => RenderFeedbackContact(s, mid, ctx),
            "feedback-block"    => RenderFeedbackBlock(s, mid, ctx),
            "virtual-contact"   => RenderVirtualContact(s, mid, ctx),
            _                   => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>"),
        };
    }

    // ========================================================================
    // Block (multi-cell)
    // ========================================================================
    private static MarkupString RenderBlock(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // The block draws across its whole span from the top-left cell. Width and height are the
        // cell size times the span counts.
        float w = s * ctx.SpanWidth;
        float h = s * ctx.SpanHeight;

        // Orientation detection: H x W reversal means a vertical block
        bool isVertical = ctx.SpanHeight > ctx.SpanWidth;
        // The marker positions are measured along the long dimension only.
        float blockDim = isVertical ? h : w;
        float rWidth   = s * 0.36f;   // ractangle width
        float tickLen  = s * 0.14f;  // marker symbol size

        // In design mode the state is forced to Clear. Live occupancy then never leaks into the
        // editor, and the "Unknown" label below can only appear in operate mode.
        BlockDisplayState state = ctx.IsOperateMode ? ctx.DisplayState : BlockDisplayState.Clear;
        string color = state switch
        {
            BlockDisplayState.Reserved      => "#fbbf24",
            BlockDisplayState.GhostOccupied => "#ef4444",
            BlockDisplayState.Confirmed     => "#ef4444",
            _                             => "#22c55e",
        };
        string designColor = "#3b82f6";
        string strokeColor  = ctx.IsOperateMode ? color : designColor;

        // Thin rectangular highlight
        float rHeight = s * 0.06f;
        float barX;
        float barY;
        if (isVertical)
        {
            float bx = mid;             // The block is positioned vertically in the svg, with the center (mid) of the cell column     
            float bX = bx - rWidth / 2f; 
            // The rectangle is inset by rHeight at both ends. This leaves room for the end caps
            // drawn below, which sit on the rectangle's short edges.
            sb.Append($"<rect x=\"{F(bX)}\" y=\"{F(rHeight)}\" width=\"{F(rWidth)}\" height=\"{F(h - rHeight * 2f)}\" ");
            sb.Append($"fill=\"{strokeColor}\" fill-opacity=\"0.25\" stroke=\"{strokeColor}\" stroke-width=\"2\" rx=\"3\" vector-effect=\"non-scaling-stroke\"/>");
            // The track line runs the full span without the inset, so it joins the neighbouring
            // cells.
            sb.Append($"<line x1=\"{F(bx)}\" y1=\"0\" x2=\"{F(bx)}\" y2=\"{F(h)}\" stroke=\"{strokeColor}\" stroke-width=\"3\"/>");
        
            float dashThick = s * 0.15f;
            // These two faint lines sit 0.15s to either side of the track. They frame it inside
            // the 0.36s rectangle, whose half-width is 0.18s.
            sb.Append($"<line x1=\"{F(bx - dashThick)}\" y1=\"0\" x2=\"{F(bx - dashThick)}\" y2=\"{F(h)}\" stroke=\"{strokeColor}\" stroke-width=\"1\" opacity=\"0.6\"/>");
            sb.Append($"<line x1=\"{F(bx + dashThick)}\" y1=\"0\" x2=\"{F(bx + dashThick)}\" y2=\"{F(h)}\" stroke=\"{strokeColor}\" stroke-width=\"1\" opacity=\"0.6\"/>");
        
            sb.Append($"<line x1=\"{F(bX)}\" y1=\"{F(rHeight)}\" x2=\"{F(bX + rWidth)}\" y2=\"{F(rHeight)}\" stroke=\"{strokeColor}\" stroke-width=\"2.5\" vector-effect=\"non-scaling-stroke\"/>");
            sb.Append($"<line x1=\"{F(bX)}\" y1=\"{F(h - rHeight)}\" x2=\"{F(bX + rWidth)}\" y2=\"{F(h - rHeight)}\" stroke=\"{strokeColor}\" stroke-width=\"2.5\" vector-effect=\"non-scaling-stroke\"/>");
            // The marker reference point starts just right of the rectangle. The vertical branch
            // still places markers on the column centre, using only barY.
            barX = bX + rWidth + s * 0.04f;
            barY = rHeight;
        }
        else
        {
            float by = mid;          // The rectangle is placed horizontally in the svg, with the center (mid) of the cell row            
            float bY = by - rWidth / 2f; 
            // rectangle
            sb.Append($"<rect x=\"{F(rHeight)}\" y=\"{F(bY)}\" width=\"{F(w - rHeight * 2f)}\" height=\"{F(rWidth)}\" ");
            sb.Append($"fill=\"{strokeColor}\" fill-opacity=\"0.25\" stroke=\"{strokeColor}\" stroke-width=\"2\" rx=\"3\" vector-effect=\"non-scaling-stroke\"/>");
            sb.Append($"<line x1=\"0\" y1=\"{F(by)}\" x2=\"{F(w)}\" y2=\"{F(by)}\" stroke=\"{strokeColor}\" stroke-width=\"3\"/>");
        
            float dashThick = s * 0.15f;
            sb.Append($"<line x1=\"0\" y1=\"{F(by - dashThick)}\" x2=\"{F(w)}\" y2=\"{F(by - dashThick)}\" stroke=\"{strokeColor}\" stroke-width=\"1\" opacity=\"0.6\"/>");
            sb.Append($"<line x1=\"0\" y1=\"{F(by + dashThick)}\" x2=\"{F(w)}\" y2=\"{F(by + dashThick)}\" stroke=\"{strokeColor}\" stroke-width=\"1\" opacity=\"0.6\"/>");
        
            sb.Append($"<line x1=\"{F(rHeight)}\" y1=\"{F(bY)}\" x2=\"{F(rHeight)}\" y2=\"{F(bY + rWidth)}\" stroke=\"{strokeColor}\" stroke-width=\"2.5\" vector-effect=\"non-scaling-stroke\"/>");
            sb.Append($"<line x1=\"{F(w - rHeight)}\" y1=\"{F(bY)}\" x2=\"{F(w - rHeight)}\" y2=\"{F(bY + rWidth)}\" stroke=\"{strokeColor}\" stroke-width=\"2.5\" vector-effect=\"non-scaling-stroke\"/>");
            barX = rHeight;
            // The marker row sits 0.04s below the rectangle's lower edge. Markers therefore never
            // overlap the filled bar.
            barY = bY + rWidth + s * 0.04f;
        }

        // Segment markers
        if (ctx.BlockMarkers is { Count: > 0 })
        {
            foreach (var m in ctx.BlockMarkers)
            {
                // Position is read as a fraction along the inner bar, which excludes the inset at
                // each end. For example, with s=40 and a horizontal span of 3: w=120, inset 2.4,
                // inner length 115.2, so Position 0.5 gives mx = 2.4 + 57.6 = 60. In a vertical
                // block, x stays on the column centre.
                float mx = isVertical ? mid : barX + m.Position * (blockDim - rHeight * 2f);
                // tickLen is added because SVG text y is the baseline. Without it, the glyph would
                // sit above the point it marks.
                float my = isVertical ? barY + m.Position * (blockDim - rHeight * 2f) + tickLen : barY + tickLen;
                (string symbol, string mColor) = m.MarkerType switch
                {
                    "Stop"   => ("■", "#ef4444"),
                    "Brake"  => ("▼", "#f59e0b"),
                    "Speed"  => ("◆", "#3b82f6"),
                    "Action" => ("●", "#a855f7"),
                    "Entry"  => ("▶", "#22c55e"),
                    "Exit"   => ("◀", "#f97316"),
                    _        => ("●", "#9ca3af"),
                };
                sb.Append($"<text x=\"{F(mx)}\" y=\"{F(my)}\" text-anchor=\"middle\" ");
                sb.Append($"fill=\"{mColor}\" font-size=\"{F(tickLen)}\" font-family=\"sans-serif\">{symbol}</text>");
            }
        }

        // Block name or occupied train name
        float labelSz  = s * 0.22f;
        // A reservation in operate mode takes precedence over the state label. A reserved block
        // shows the train and the block name even when its state is Unknown.
        if (ctx.IsOperateMode && ctx.IsReserved)
        {
            // Only the exact value "BtoA" points left. Null or any other value draws the
            // right-pointing arrow.
            string arrow = ctx.ReservedDirection == "BtoA" ? "◀ " : "▶ ";
            // A reservation without a train name still shows a label, using "Train".
            string label = arrow + (ctx.ReservedTrainName ?? "Train");
            float lx = isVertical ? mid : w / 2f;
            // The baseline is nudged only 0.1 of the font size here, not 0.35 as in the
            // single-label case, because a second, smaller line follows 0.9 font sizes lower.
            // Together the two lines stay roughly centred.
            float ly = (isVertical ? h / 2f : mid) + labelSz * 0.1f;
            sb.Append($"<text x=\"{F(lx)}\" y=\"{F(ly)}\" text-anchor=\"middle\" ");
            sb.Append($"fill=\"#ffffff\" font-size=\"{F(labelSz)}\" font-weight=\"bold\" font-family=\"sans-serif\">");
            // Names are HTML-encoded because the result is wrapped in a MarkupString and emitted
            // as raw markup. A name containing "<" or "&" would otherwise break the SVG.
            sb.Append($"{System.Net.WebUtility.HtmlEncode(label)}</text>");
            string blkName = ctx.BlockName ?? "Block";
            float smallerLabelSz = s * 0.14f;
            float ny = ly + labelSz * 0.9f;
            sb.Append($"<text x=\"{F(lx)}\" y=\"{F(ny)}\" text-anchor=\"middle\" ");
            sb.Append($"fill=\"#ffffff\" font-size=\"{F(smallerLabelSz)}\" opacity=\"0.7\" font-family=\"sans-serif\">");
            sb.Append($"{System.Net.WebUtility.HtmlEncode(blkName)}</text>");
        }
        else
        {
            string name;
            // An occupant no reservation accounts for is reported as unknown, only in operate mode,
            // since design mode has already forced the state to Clear.
            if (ctx.IsOperateMode && state == BlockDisplayState.GhostOccupied)
                name = "⚠ Unknown";
            else
                name = ctx.BlockName ?? "Block";
            float lx = isVertical ? mid : w / 2f;
            float ly = (isVertical ? h / 2f : mid) + labelSz * 0.35f;
            sb.Append($"<text x=\"{F(lx)}\" y=\"{F(ly)}\" text-anchor=\"middle\" ");
            sb.Append($"fill=\"#ffffff\" font-size=\"{F(labelSz)}\" font-weight=\"bold\" font-family=\"sans-serif\">");
            sb.Append($"{System.Net.WebUtility.HtmlEncode(name)}</text>");
        }

        return new MarkupString(sb.ToString());
    }

    // ========================================================================
    // BlockMarker (boundary marker, red when occupied)
    // ========================================================================
    private static MarkupString RenderBlockMarker(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Occupancy is shown only in operate mode. In design mode the marker is always green.
        bool t = ctx.IsOperateMode && ctx.BlockOccupancy == BlockOccupancy.Occupied;
        string fill = t ? "#cc4444" : "#44cc44";
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#c0c0c0\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid - s * 0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid - s * 0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid + s * 0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid + s * 0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        // Small flag-shaped marker
        float flagW = s * 0.4f;
        float flagH = s * 0.32f;
        // The flag is centred on the cell by subtracting half its size. The names say "C" for
        // centre, but they hold the top-left corner.
        float flagCx = mid - flagW * 0.5f;
        float flagCy = mid - flagH * 0.5f;
        sb.Append($"<rect x=\"{F(flagCx)}\" y=\"{F(flagCy)}\" width=\"{F(flagW)}\" height=\"{F(flagH)}\" fill=\"{fill}\" stroke=\"#ffffff\" stroke-width=\"1\" rx=\"2\" opacity=\"0.88\"/>");
        float fontSz = s * 0.25f;
        // A baseline about 0.36 of the font size below mid centres the capital letter vertically
        // in the flag.
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + fontSz * 0.36f)}\" text-anchor=\"middle\" fill=\"#ffffff\" font-size=\"{F(fontSz)}\" font-weight=\"bold\" font-family=\"sans-serif\">B</text>");
        return new MarkupString(sb.ToString());
    }

    // ========================================================================
    // FeedbackContact (feedback contact, small square)
    // ========================================================================
    private static MarkupString RenderFeedbackContact(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        bool t = ctx.IsOperateMode && ctx.BlockOccupancy == BlockOccupancy.Occupied;
        string fill = t ? "#cc4444" : "#44cc44";
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#c0c0c0\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid - s * 0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid - s * 0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid + s * 0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid + s * 0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        // Small square contact
        float sq = s * 0.3f;
        // Top-left of a square centred on the cell. For example, s=40 gives a 12-unit square at
        // (14,14).
        float sx = mid - sq * 0.5f;
        float sy = mid - sq * 0.5f;
        sb.Append($"<rect x=\"{F(sx)}\" y=\"{F(sy)}\" width=\"{F(sq)}\" height=\"{F(sq)}\" fill=\"{fill}\" stroke=\"#ffffff\" stroke-width=\"1\" opacity=\"0.88\"/>");
        // White dot in the center
        float dotR = s * 0.045f;
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(dotR)}\" fill=\"#ffffff\"/>");
        return new MarkupString(sb.ToString());
    }

    // ========================================================================
    // FeedbackBlock (long feedback block, thin rectangle)
    // ========================================================================
    private static MarkupString RenderFeedbackBlock(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        bool t = ctx.IsOperateMode && ctx.BlockOccupancy == BlockOccupancy.Occupied;
        string fill = t ? "#cc4444" : "#44cc44";
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#c0c0c0\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid - s * 0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid - s * 0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid + s * 0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid + s * 0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        // Elongated rectangle sensing area
        float rw = s * 0.7f;
        float rh = s * 0.28f;
        // The sensing area is 0.7 of the cell wide and centred. It stays inside the cell, unlike
        // the crossing rails.
        float rx = mid - rw * 0.5f;
        float ry = mid - rh * 0.5f;
        sb.Append($"<rect x=\"{F(rx)}\" y=\"{F(ry)}\" width=\"{F(rw)}\" height=\"{F(rh)}\" fill=\"{fill}\" stroke=\"#ffffff\" stroke-width=\"1\" rx=\"1\" opacity=\"0.80\"/>");
        return new MarkupString(sb.ToString());
    }

    // ========================================================================
    // VirtualContact (virtual contact, dashed square + center dot)
    // ========================================================================
    private static MarkupString RenderVirtualContact(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        bool t = ctx.IsOperateMode && ctx.BlockOccupancy == BlockOccupancy.Occupied;
        string color = t ? "#cc4444" : "#44cc44";
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#c0c0c0\" stroke-width=\"3\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid - s * 0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid - s * 0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        sb.Append($"<line x1=\"0\" y1=\"{F(mid + s * 0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid + s * 0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        // Virtual sensing zone (dashed square)
        float vq = s * 0.3f;
        float vx = mid - vq * 0.5f;
        float vy = mid - vq * 0.5f;
        // This is distinguished from the feedback contact only by its dashed, half-filled outline
        // and coloured dot. Size and position are identical.
        sb.Append($"<rect x=\"{F(vx)}\" y=\"{F(vy)}\" width=\"{F(vq)}\" height=\"{F(vq)}\" fill=\"{color}\" fill-opacity=\"0.5\" stroke=\"{color}\" stroke-width=\"1.5\" stroke-dasharray=\"3,2\" opacity=\"0.88\"/>");
        // Solid dot at the center
        float centerR = s * 0.045f;
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(centerR)}\" fill=\"{color}\"/>");
        return new MarkupString(sb.ToString());
    }
}
