/*
 * Turns a cell code plus a render context into an SVG fragment, wrapped as a Blazor MarkupString,
 * for track-panel, safety and scenery cells. Each public entry point reads CellSize from the
 * context, halves it to get the centre, and switches on the code to a private helper, passing
 * size, centre and sometimes the context or a fixed colour, label or angle. Helpers lay out shapes
 * as fractions of the cell size inside a 0..s square and append elements with a StringBuilder in
 * painting order, so later elements cover earlier ones. Live state such as turnout position, block
 * occupancy, control state, gate position or display text is read from the context.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.RailCommand.CellRendering;

/// <summary>
/// Static SVG renderers for Track (CTC), Safety and Scenery cells.
/// No Blazor component instantiation — returns raw SVG MarkupString.
/// </summary>
public static partial class CellArtifact
{
    /// <summary>
    /// Entry point for track-panel cells; the caller supplies the code and a context whose CellSize
    /// sets the drawing square, and receives the markup without any enclosing svg element.
    /// </summary>
    public static MarkupString RenderPanel(string code, CellRenderContext ctx)
    {
        // For a CellSize of 40, mid is 20, and every helper below positions its shapes relative to
        // these two values.
        var s = ctx.CellSize;
        var mid = s / 2f;

        // Codes must match exactly, since a string switch compares ordinally and is
        // case-sensitive; several codes reuse one helper with different colour, label or angle
        // arguments, and any unmatched code yields a dashed grey outline of the cell so it still
        // shows on the panel.
        return code switch
        {
            // Track
            "switch-medallion"       => RenderSwitchMedallion(s, mid, ctx),
            "switch-plate-normal"    => RenderSwitchPlate(s, mid, ctx, false),
            "switch-plate-reverse"   => RenderSwitchPlate(s, mid, ctx, true),
            "switch-lever"           => RenderCtcLever(s, mid, ctx),
            "track-indicator"        => RenderTrackIndicator(s, mid, ctx),
            "track-section-horizontal" => RenderTrackSection(s, mid, "H"),
            "track-section-vertical"   => RenderTrackSection(s, mid, "V"),
            "track-section-diagonal"   => RenderTrackSection(s, mid, "D"),
            "entrance-button"        => RenderCtcButton(s, mid, "#22c55e", "E"),
            "exit-button"            => RenderCtcButton(s, mid, "#ef4444", "X"),
            "cancel-button"          => RenderCtcButton(s, mid, "#f59e0b", "C"),
            "fleet-button"           => RenderCtcButton(s, mid, "#3b82f6", "F"),
            "call-on-button"         => RenderCtcButton(s, mid, "#a855f7", "CO"),
            "indicator-red"          => RenderIndicatorLight(s, mid, "#ef4444"),
            "indicator-green"        => RenderIndicatorLight(s, mid, "#22c55e"),
            "indicator-yellow"       => RenderIndicatorLight(s, mid, "#eab308"),
            "indicator-white"        => RenderIndicatorLight(s, mid, "#f8fafc"),
            "indicator-lunar"        => RenderIndicatorLight(s, mid, "#e2e8f0"),
            "indicator-blue"         => RenderIndicatorLight(s, mid, "#3b82f6"),
            "line-horizontal"        => RenderLine(s, mid, 0),
            "line-vertical"          => RenderLine(s, mid, 90),
            "line-diagonal-right"    => RenderLine(s, mid, -45),
            "line-diagonal-left"     => RenderLine(s, mid, 45),
            "line-corner"            => RenderLineCorner(s, mid),
            "line-tee"               => RenderLineTee(s, mid),
            "panel-divider"          => RenderPanelDivider(s, mid),
            "panel-label-strip"      => RenderLabelStrip(s, mid, ctx),
            "geographic-label"       => RenderGeographicLabel(s, mid, ctx),
            "alarm-indicator"        => RenderAlarmIndicator(s, mid),
            "approach-annunciator"   => RenderApproachAnnunciator(s, mid),
            "power-indicator"        => RenderPowerIndicator(s, mid, ctx),
            "analog-clock"           => RenderAnalogClock(s, mid),
            "digital-clock"          => RenderDigitalClock(s, mid, ctx),
            _ => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>")
        };
    }

    /// <summary>
    /// Draws a brass-ringed dark disc with a coloured inner disc and a letter; with s = 40 the
    /// outer radius is 15.2 and the inner one 10.64.
    /// </summary>
    private static MarkupString RenderSwitchMedallion(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var r = s * 0.38f;
        // Only TurnoutPosition.Reverse gives the amber "R"; every other turnout value falls to the
        // green "N".
        var isReverse = ctx.TurnoutState == TurnoutPosition.Reverse;
        var fill = isReverse ? "#f59e0b" : "#22c55e";
        var label = isReverse ? "R" : "N";

        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r)}\" fill=\"#2a2a2a\" stroke=\"#b8860b\" stroke-width=\"2.5\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r * 0.7f)}\" fill=\"{fill}\" opacity=\"0.9\"/>");
        // SVG text y is the baseline, so shifting it down by 0.08s roughly centres the capital
        // letter on the disc; the other text elements use similar small offsets.
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.08f)}\" text-anchor=\"middle\" fill=\"#000\" font-size=\"{F(s * 0.28f)}\" font-weight=\"bold\">{label}</text>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Unlike the medallion, this plate takes its position from the isReverse argument chosen by
    /// the cell code, not from the context; with s = 40 the box is 30.4 wide, 18 high and starts at
    /// x = 4.8, y = 11.
    /// </summary>
    private static MarkupString RenderSwitchPlate(float s, float mid, CellRenderContext ctx, bool isReverse)
    {
        var sb = new StringBuilder();
        var margin = s * 0.12f;
        var w = s - margin * 2;
        var h = s * 0.45f;
        var y = mid - h / 2;
        var fill = isReverse ? "#f59e0b" : "#22c55e";
        var label = isReverse ? "REV" : "NOR";

        sb.Append($"<rect x=\"{F(margin)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"3\" fill=\"#1a1a2e\" stroke=\"{fill}\" stroke-width=\"1.5\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.04f)}\" text-anchor=\"middle\" fill=\"{fill}\" font-size=\"{F(s * 0.18f)}\" font-weight=\"bold\">{label}</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderCtcLever(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var leverH = s * 0.15f;
        var leverW = s * 0.3f;
        // SVG rotate with a positive angle turns clockwise, so Reverse tilts the lever top 30
        // degrees to the right and any other state 30 degrees to the left.
        var angle = ctx.TurnoutState == TurnoutPosition.Reverse ? 30 : -30;

        sb.Append($"<rect x=\"{F(mid - leverW / 2)}\" y=\"{F(s * 0.75f)}\" width=\"{F(leverW)}\" height=\"{F(leverH)}\" rx=\"2\" fill=\"#444\" stroke=\"#666\" stroke-width=\"1\"/>");
        // The rotation centre (mid, 0.75s) is the knob drawn next, so the lever swings about that
        // knob, which is appended afterwards to sit on top of the lever's foot.
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(s * 0.75f)}\" x2=\"{F(mid)}\" y2=\"{F(s * 0.2f)}\" stroke=\"#aaa\" stroke-width=\"3\" stroke-linecap=\"round\" transform=\"rotate({angle},{F(mid)},{F(s * 0.75f)})\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(s * 0.75f)}\" r=\"{F(s * 0.06f)}\" fill=\"#888\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderTrackIndicator(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var barH = s * 0.25f;
        var barY = mid - barH / 2;
        // Red only for BlockOccupancy.Occupied; any other occupancy value gives green.
        var fill = ctx.BlockOccupancy == BlockOccupancy.Occupied ? "#ef4444" : "#22c55e";

        sb.Append($"<rect x=\"2\" y=\"{F(barY)}\" width=\"{F(s - 4)}\" height=\"{F(barH)}\" rx=\"2\" fill=\"{fill}\" opacity=\"0.8\"/>");
        // The block name is drawn only when it is neither null nor empty, and HtmlEncode escapes
        // characters such as < and & so the name appears as literal text inside the text element.
        if (!string.IsNullOrEmpty(ctx.BlockName))
        {
            sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.04f)}\" text-anchor=\"middle\" fill=\"#fff\" font-size=\"{F(s * 0.14f)}\" font-weight=\"600\">{WebUtility.HtmlEncode(ctx.BlockName)}</text>");
        }
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Horizontal and vertical run through the centre edge to edge; "D" runs from bottom-left (0,
    /// s) to top-right (s, 0), and any other dir string falls back to horizontal.
    /// </summary>
    private static MarkupString RenderTrackSection(float s, float mid, string dir)
    {
        var sb = new StringBuilder();
        float x1, y1, x2, y2;
        switch (dir)
        {
            case "H": (x1, y1, x2, y2) = (0, mid, s, mid); break;
            case "V": (x1, y1, x2, y2) = (mid, 0, mid, s); break;
            case "D": (x1, y1, x2, y2) = (0, s, s, 0); break;
            default: (x1, y1, x2, y2) = (0, mid, s, mid); break;
        }
        sb.Append($"<line x1=\"{F(x1)}\" y1=\"{F(y1)}\" x2=\"{F(x2)}\" y2=\"{F(y2)}\" stroke=\"#4ade80\" stroke-width=\"3\"/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// A ring in the given colour around a filled inner disc at 65% of its radius, with the label
    /// centred; the label is inserted into the markup unchanged.
    /// </summary>
    private static MarkupString RenderCtcButton(float s, float mid, string color, string label)
    {
        var sb = new StringBuilder();
        var r = s * 0.3f;
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r)}\" fill=\"#1a1a2e\" stroke=\"{color}\" stroke-width=\"2\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r * 0.65f)}\" fill=\"{color}\" opacity=\"0.8\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.06f)}\" text-anchor=\"middle\" fill=\"#fff\" font-size=\"{F(s * 0.18f)}\" font-weight=\"bold\">{label}</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderIndicatorLight(float s, float mid, string color)
    {
        var sb = new StringBuilder();
        var r = s * 0.25f;
        // The bezel is 2 units wider than the lamp regardless of cell size, and the small
        // translucent white dot offset up-left by 0.3r gives a glint.
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r + 2)}\" fill=\"#1a1a1a\" stroke=\"#555\" stroke-width=\"1\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r)}\" fill=\"{color}\" opacity=\"0.9\"/>");
        sb.Append($"<circle cx=\"{F(mid - r * 0.3f)}\" cy=\"{F(mid - r * 0.3f)}\" r=\"{F(r * 0.2f)}\" fill=\"#fff\" opacity=\"0.4\"/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Only the value of angle matters as a selector: 0 is horizontal, 90 vertical, a positive
    /// value runs top-left to bottom-right, and a negative one bottom-left to top-right; with s =
    /// 40 and angle -45 the line goes from (0, 40) to (40, 0).
    /// </summary>
    private static MarkupString RenderLine(float s, float mid, float angle)
    {
        var sb = new StringBuilder();
        if (angle == 0) sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#64748b\" stroke-width=\"2\"/>");
        else if (angle == 90) sb.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"#64748b\" stroke-width=\"2\"/>");
        else sb.Append($"<line x1=\"0\" y1=\"{F(angle > 0 ? 0 : s)}\" x2=\"{F(s)}\" y2=\"{F(angle > 0 ? s : 0)}\" stroke=\"#64748b\" stroke-width=\"2\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderLineCorner(float s, float mid)
    {
        // Joins the left edge to the bottom edge through the centre: from (0, mid) to (mid, mid),
        // then down to (mid, s).
        return new MarkupString($"<polyline points=\"0,{F(mid)} {F(mid)},{F(mid)} {F(mid)},{F(s)}\" fill=\"none\" stroke=\"#64748b\" stroke-width=\"2\"/>");
    }

    private static MarkupString RenderLineTee(float s, float mid)
    {
        var sb = new StringBuilder();
        // A full-width horizontal line plus a stub from the centre down to the bottom edge, so the
        // tee opens left, right and down but not up.
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#64748b\" stroke-width=\"2\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid)}\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"#64748b\" stroke-width=\"2\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderPanelDivider(float s, float mid)
    {
        // A vertical dashed line through the centre, dash 6 and gap 3 in absolute units.
        return new MarkupString($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"#475569\" stroke-width=\"3\" stroke-dasharray=\"6,3\"/>");
    }

    private static MarkupString RenderLabelStrip(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // The ?? chain falls through only on null, so an empty BlockName yields an empty label
        // rather than DisplayValue or "LABEL", unlike the track indicator, which tests for empty
        // too.
        var label = ctx.BlockName ?? ctx.DisplayValue ?? "LABEL";
        var barH = s * 0.35f;
        var barY = mid - barH / 2;
        sb.Append($"<rect x=\"2\" y=\"{F(barY)}\" width=\"{F(s - 4)}\" height=\"{F(barH)}\" rx=\"2\" fill=\"#1e293b\" stroke=\"#475569\" stroke-width=\"1\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.04f)}\" text-anchor=\"middle\" fill=\"#e2e8f0\" font-size=\"{F(s * 0.16f)}\" font-weight=\"600\">{WebUtility.HtmlEncode(label)}</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderGeographicLabel(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Same fallback order as the label strip but with "GEO" as the last resort, drawn as
        // italic text with no background box.
        var label = ctx.BlockName ?? ctx.DisplayValue ?? "GEO";
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.05f)}\" text-anchor=\"middle\" fill=\"#94a3b8\" font-size=\"{F(s * 0.2f)}\" font-style=\"italic\">{WebUtility.HtmlEncode(label)}</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderAlarmIndicator(float s, float mid)
    {
        var sb = new StringBuilder();
        var r = s * 0.28f;
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r)}\" fill=\"#1a1a1a\" stroke=\"#ef4444\" stroke-width=\"2\"/>");
        // The warning glyph is written straight into the markup as text and coloured like the red
        // ring around it.
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.08f)}\" text-anchor=\"middle\" fill=\"#ef4444\" font-size=\"{F(s * 0.3f)}\">⚠</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderApproachAnnunciator(float s, float mid)
    {
        var sb = new StringBuilder();
        var m = s * 0.1f;
        // The box is inset by m = 0.1s on each side, so with s = 40 it spans 4 to 36; the word
        // sits just above centre and the arrow glyph below it.
        sb.Append($"<rect x=\"{F(m)}\" y=\"{F(m)}\" width=\"{F(s - m * 2)}\" height=\"{F(s - m * 2)}\" rx=\"4\" fill=\"#1a1a2e\" stroke=\"#f59e0b\" stroke-width=\"1.5\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid - s * 0.04f)}\" text-anchor=\"middle\" fill=\"#f59e0b\" font-size=\"{F(s * 0.13f)}\" font-weight=\"600\">APPR</text>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.14f)}\" text-anchor=\"middle\" fill=\"#f59e0b\" font-size=\"{F(s * 0.2f)}\">▶</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderPowerIndicator(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var r = s * 0.28f;
        // Only ControlState.LocalControl counts as on and turns the ring and glyph green; every
        // other control state is red.
        var on = ctx.ControlState == ControlState.LocalControl;
        var color = on ? "#22c55e" : "#ef4444";
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r)}\" fill=\"#1a1a1a\" stroke=\"{color}\" stroke-width=\"2\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.07f)}\" text-anchor=\"middle\" fill=\"{color}\" font-size=\"{F(s * 0.22f)}\" font-weight=\"bold\">⚡</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderAnalogClock(float s, float mid)
    {
        var sb = new StringBuilder();
        var r = s * 0.38f;
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r)}\" fill=\"#f8fafc\" stroke=\"#1e293b\" stroke-width=\"2\"/>");
        // Twelve tick marks, one every 30 degrees, each running from 80% to 95% of the face
        // radius.
        for (var h = 0; h < 12; h++)
        {
            // Subtracting 90 degrees puts h = 0 at the top, because SVG y grows downward: at -90
            // degrees cos is 0 and sin is -1, so the tick lies straight above the centre; h = 3
            // gives 0 degrees, to the right.
            var a = (h * 30 - 90) * Math.PI / 180;
            var x1 = mid + (float)(r * 0.8 * Math.Cos(a));
            var y1 = mid + (float)(r * 0.8 * Math.Sin(a));
            var x2 = mid + (float)(r * 0.95 * Math.Cos(a));
            var y2 = mid + (float)(r * 0.95 * Math.Sin(a));
            sb.Append($"<line x1=\"{F(x1)}\" y1=\"{F(y1)}\" x2=\"{F(x2)}\" y2=\"{F(y2)}\" stroke=\"#1e293b\" stroke-width=\"1.5\"/>");
        }
        // The hands are fixed and read no time from the context; the longer one points straight up
        // and the shorter one straight right, so the face always shows the same time.
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid)}\" x2=\"{F(mid)}\" y2=\"{F(mid - r * 0.55f)}\" stroke=\"#1e293b\" stroke-width=\"2\" stroke-linecap=\"round\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid)}\" x2=\"{F(mid + r * 0.4f)}\" y2=\"{F(mid)}\" stroke=\"#1e293b\" stroke-width=\"1.5\" stroke-linecap=\"round\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.03f)}\" fill=\"#1e293b\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderDigitalClock(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var m = s * 0.08f;
        var h = s * 0.45f;
        var y = mid - h / 2;
        // DisplayValue is drawn as given without parsing; only a null value falls back to the
        // "12:00" text.
        var time = ctx.DisplayValue ?? "12:00";
        sb.Append($"<rect x=\"{F(m)}\" y=\"{F(y)}\" width=\"{F(s - m * 2)}\" height=\"{F(h)}\" rx=\"3\" fill=\"#0f172a\" stroke=\"#334155\" stroke-width=\"1\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.06f)}\" text-anchor=\"middle\" fill=\"#4ade80\" font-size=\"{F(s * 0.24f)}\" font-family=\"monospace\" font-weight=\"bold\">{WebUtility.HtmlEncode(time)}</text>");
        return new MarkupString(sb.ToString());
    }

    // =========================================================================
    // Safety cell renderers
    // =========================================================================

    public static MarkupString RenderSafety(string code, CellRenderContext ctx)
    {
        // Same size and centre setup as RenderPanel, for the safety cell codes.
        var s = ctx.CellSize;
        var mid = s / 2f;

        // Three codes are recognised; anything else gets the same dashed placeholder outline.
        return code switch
        {
            "flagman" => RenderFlagman(s, mid, ctx),
            "gate" => RenderGate(s, mid, ctx),
            "crossing-gate" => RenderCrossingGate(s, mid, ctx),
            _ => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>")
        };
    }

    /// <summary>
    /// Draws a pole, a pennant and a foot bar from size alone; the context is not read.
    /// </summary>
    private static MarkupString RenderFlagman(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Orange flag with pole
        var flagX = mid - s * 0.05f;
        // Pole
        sb.Append($"<line x1=\"{F(flagX)}\" y1=\"{F(s * 0.15f)}\" x2=\"{F(flagX)}\" y2=\"{F(s * 0.85f)}\" stroke=\"#888\" stroke-width=\"2\"/>");
        // Flag triangle
        var flagTop = s * 0.18f;
        // The pennant spans 0.18s to 0.42s down the pole, with its tip 0.35s to the right at the
        // midpoint height 0.30s; with s = 40 the points are (16, 7.2), (30, 12) and (16, 16.8).
        var flagBot = s * 0.42f;
        var flagRight = flagX + s * 0.35f;
        var flagMid = (flagTop + flagBot) * 0.5f;
        sb.Append($"<polygon points=\"{F(flagX)},{F(flagTop)} {F(flagRight)},{F(flagMid)} {F(flagX)},{F(flagBot)}\" fill=\"#ff8800\" stroke=\"#cc6600\" stroke-width=\"1\"/>");
        // Base
        sb.Append($"<line x1=\"{F(flagX - s * 0.1f)}\" y1=\"{F(s * 0.85f)}\" x2=\"{F(flagX + s * 0.1f)}\" y2=\"{F(s * 0.85f)}\" stroke=\"#888\" stroke-width=\"2\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderGate(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // A null gate position is treated as Down, so an unset gate shows the red horizontal arm.
        var pos = ctx.GatePosition ?? GatePosition.Down;
        // Up is green, Transit yellow, and Down plus any other value red; the arm branches below
        // use the same three-way split.
        var color = pos switch
        {
            GatePosition.Up => "#44cc44",
            GatePosition.Transit => "#cccc44",
            _ => "#cc4444"
        };
        var bx = mid;
        var topY = s * 0.12f;
        var botY = s * 0.88f;
        // Post
        sb.Append($"<line x1=\"{F(bx)}\" y1=\"{F(topY)}\" x2=\"{F(bx)}\" y2=\"{F(botY)}\" stroke=\"#888\" stroke-width=\"2.5\"/>");
        // Arm: vertical (up), diagonal (transit) or horizontal (down) from pivot
        var armLen = s * 0.42f;
        // Every arm starts at the pivot (mid, 0.28s); the Up arm is short and tilted slightly
        // right, ending at (mid + 0.08s, 0.14s).
        if (pos == GatePosition.Up)
        {
            // Near-vertical arm — crossing open
            sb.Append($"<line x1=\"{F(bx)}\" y1=\"{F(s * 0.28f)}\" x2=\"{F(bx + s * 0.08f)}\" y2=\"{F(topY + s * 0.02f)}\" stroke=\"{color}\" stroke-width=\"4\" stroke-linecap=\"round\"/>");
        }
        else if (pos == GatePosition.Transit)
        {
            // Diagonal arm — 45° transit
            sb.Append($"<line x1=\"{F(bx)}\" y1=\"{F(s * 0.28f)}\" x2=\"{F(bx + armLen * 0.7f)}\" y2=\"{F(s * 0.28f - armLen * 0.7f)}\" stroke=\"{color}\" stroke-width=\"4\" stroke-linecap=\"round\"/>");
        }
        else
        {
            // Horizontal arm — crossing blocked
            sb.Append($"<line x1=\"{F(bx)}\" y1=\"{F(s * 0.28f)}\" x2=\"{F(bx + armLen)}\" y2=\"{F(s * 0.28f)}\" stroke=\"{color}\" stroke-width=\"4\" stroke-linecap=\"round\"/>");
        }
        // Pivot
        var pivotR = s * 0.05f;
        // The pivot is appended after the arm so it covers the arm's rounded start.
        sb.Append($"<circle cx=\"{F(bx)}\" cy=\"{F(s * 0.28f)}\" r=\"{F(pivotR)}\" fill=\"#666\" stroke=\"#aaa\" stroke-width=\"1\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderCrossingGate(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // As in RenderGate, a missing gate position is drawn as Down.
        var pos = ctx.GatePosition ?? GatePosition.Down;
        var px = mid - s * 0.1f;
        var top = s * 0.1f;
        var bot = s * 0.9f;

        // Vertical post
        sb.Append($"<line x1=\"{F(px)}\" y1=\"{F(top)}\" x2=\"{F(px)}\" y2=\"{F(bot)}\" stroke=\"#444\" stroke-width=\"2.5\"/>");

        // Red light circle at top of post
        var lightY = top + s * 0.06f;
        var lightR = s * 0.06f;
        sb.Append($"<circle cx=\"{F(px)}\" cy=\"{F(lightY)}\" r=\"{F(lightR)}\" fill=\"#cc4444\" stroke=\"#882222\" stroke-width=\"1\"/>");

        // Arm: vertical (up), 45° (transit), horizontal (down)
        var pivotY = s * 0.28f;
        var armLen = s * 0.55f;
        // The colours array in the loop has exactly four entries indexed by i, so changing
        // segCount without extending that array throws IndexOutOfRangeException.
        var segCount = 4;
        var red = "#cc4444";
        var white = "#ffffff";
        var circleR = s * 0.055f;

        float armEndX, armEndY;
        if (pos == GatePosition.Up)
        {
            // Vertical arm
            armEndX = px;
            // The vertical arm ends at 0.28s - 0.55s = -0.27s, so it reaches above the cell's top
            // edge, 10.8 units above it when s = 40.
            armEndY = pivotY - armLen;
        }
        else if (pos == GatePosition.Transit)
        {
            // Diagonal arm (0.7 length)
            armEndX = px + armLen * 0.7f;
            // Moving 0.7 armLen along both axes gives a 45-degree arm about 0.99 armLen long.
            armEndY = pivotY - armLen * 0.7f;
        }
        else // Down
        {
            // Horizontal arm
            armEndX = px + armLen;
            armEndY = pivotY;
        }

        var dx = armEndX - px;
        var dy = armEndY - pivotY;
        // For any positive cell size, dist is armLen or about 0.99 armLen, so the guard only skips
        // the segments when the size is zero or tiny, avoiding a divide by zero when normalising.
        var dist = MathF.Sqrt(dx * dx + dy * dy);
        if (dist > 0.01f)
        {
            var dirX = dx / dist;
            var dirY = dy / dist;
            // With s = 40 and the arm down, armLen and dist are 22, so each of the four segments
            // is 5.5 long, alternating red and white from the pivot outward with a stroke width of
            // 0.11s.
            var segLen = dist / segCount;

            var colors = new[] { red, white, red, white };
            for (var i = 0; i < segCount; i++)
            {
                var x1 = px + dirX * i * segLen;
                var y1 = pivotY + dirY * i * segLen;
                var x2 = px + dirX * (i + 1) * segLen;
                var y2 = pivotY + dirY * (i + 1) * segLen;
                // Draw arm segment as thick colored stroke
                sb.Append($"<line x1=\"{F(x1)}\" y1=\"{F(y1)}\" x2=\"{F(x2)}\" y2=\"{F(y2)}\" stroke=\"{colors[i]}\" stroke-width=\"{F(circleR * 2)}\" stroke-linecap=\"butt\"/>");
            }
        }

        // Pivot shaft
        sb.Append($"<line x1=\"{F(px)}\" y1=\"{F(pivotY)}\" x2=\"{F(armEndX)}\" y2=\"{F(armEndY)}\" stroke=\"#333\" stroke-width=\"{F(circleR * 2.2f)}\" stroke-linecap=\"round\" fill=\"none\" opacity=\"0.3\"/>");

        // Pivot pin
        sb.Append($"<circle cx=\"{F(px)}\" cy=\"{F(pivotY)}\" r=\"{F(s * 0.05f)}\" fill=\"#555\" stroke=\"#aaa\" stroke-width=\"1\"/>");
        // Painting order is the striped segments, then a 30%-opacity dark stroke slightly wider
        // (0.121s) along the same path that shades them, then the pin on top; the shaft and pin
        // are still drawn when the segments are skipped.
        return new MarkupString(sb.ToString());
    }

    // =========================================================================
    // Scenery cell renderers
    // =========================================================================

    public static MarkupString RenderScenery(string code, CellRenderContext ctx)
    {
        // Same size and centre setup as the other entry points, for scenery codes.
        var s = ctx.CellSize;
        var mid = s / 2f;

        // Each scenery code maps to a helper that takes only size and centre, so scenery never
        // reflects context state; unknown codes get the dashed placeholder.
        return code switch
        {
            "tree" => RenderTree(s, mid),
            "tree-group" => RenderTreeGroup(s, mid),
            "fence" => RenderFence(s, mid),
            "road-segment" => RenderRoadSegment(s, mid),
            "river" => RenderRiver(s, mid),
            "hill" => RenderHill(s, mid),
            _ => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>")
        };
    }

    /// <summary>
    /// Painting order matters here: the trunk is drawn first so the canopy covers its top, leaving
    /// only the lower part visible.
    /// </summary>
    private static MarkupString RenderTree(float s, float mid)
    {
        var sb = new StringBuilder();
        // Trunk (small brown rectangle at bottom)
        var trunkW = s * 0.1f;
        var trunkH = s * 0.28f;
        // With s = 40 the trunk runs from y = 26 to 37.2 while the canopy ends at 28.8, so about
        // 2.8 units of trunk are hidden under the foliage.
        sb.Append($"<rect x=\"{F(mid - trunkW / 2)}\" y=\"{F(s * 0.65f)}\" width=\"{F(trunkW)}\" height=\"{F(trunkH)}\" fill=\"#7a5a3a\" stroke=\"#5a3a1a\" stroke-width=\"1\"/>");
        // Canopy (green circle)
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(s * 0.42f)}\" r=\"{F(s * 0.3f)}\" fill=\"#2a7a2a\" stroke=\"#1a5a1a\" stroke-width=\"1.5\"/>");
        // Highlight (lighter circle offset top-left)
        sb.Append($"<circle cx=\"{F(mid - s * 0.08f)}\" cy=\"{F(s * 0.34f)}\" r=\"{F(s * 0.1f)}\" fill=\"rgba(100,200,100,0.25)\"/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Canopies are drawn before trunks in this helper, so the trunks appear over the bottom of the
    /// circles.
    /// </summary>
    private static MarkupString RenderTreeGroup(float s, float mid)
    {
        var sb = new StringBuilder();
        // Three overlapping green circles forming a group
        var cx1 = s * 0.3f;
        var cy1 = s * 0.5f;
        var cx2 = s * 0.7f;
        var cy2 = s * 0.5f;
        var mx = mid;
        // The middle circle sits higher (0.38s) and is larger (0.26s) than the side ones, and is
        // drawn last of the three, so it overlaps both.
        var my = s * 0.38f;
        var r = s * 0.22f;
        // Three overlapping circles
        foreach (var (cx, cy, radius) in new[] { (cx1, cy1, r), (cx2, cy2, r), (mx, my, s * 0.26f) })
        {
            sb.Append($"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"{F(radius)}\" fill=\"#2a7a2a\" stroke=\"#1a5a1a\" stroke-width=\"1\"/>");
        }
        // Left & right trunks
        var tw2 = s * 0.06f;
        var th2 = s * 0.2f;
        // Each side trunk is 0.06s wide and starts 0.03s left of its circle's centre, so at 0.27s
        // and 0.67s it lines up under cx1 = 0.3s and cx2 = 0.7s.
        sb.Append($"<rect x=\"{F(s * 0.27f)}\" y=\"{F(s * 0.7f)}\" width=\"{F(tw2)}\" height=\"{F(th2)}\" fill=\"#7a5a3a\"/>");
        sb.Append($"<rect x=\"{F(s * 0.67f)}\" y=\"{F(s * 0.7f)}\" width=\"{F(tw2)}\" height=\"{F(th2)}\" fill=\"#7a5a3a\"/>");
        // Center trunk
        var tw = s * 0.06f;
        var th = s * 0.2f;
        // The centre trunk is centred on mx and starts at 0.6s, just under the middle canopy's
        // bottom edge of 0.64s, so it shows over that canopy.
        sb.Append($"<rect x=\"{F(mx - tw / 2)}\" y=\"{F(s * 0.6f)}\" width=\"{F(tw)}\" height=\"{F(th)}\" fill=\"#7a5a3a\"/>");
        return new MarkupString(sb.ToString());
    }
}
