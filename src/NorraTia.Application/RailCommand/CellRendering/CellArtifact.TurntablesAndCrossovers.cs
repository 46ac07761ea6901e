/*
 * Builds SVG fragments for a three-way turnout, a switch crossover, a turntable and a transfer
 * table, drawn in a square cell of side s with mid as the centre coordinate. Each method appends
 * elements to a StringBuilder, passes numbers through F and wraps the result in a MarkupString.
 * Colours come from ctx.IsOperateMode and ctx.TurnoutState, and each method applies its own rule
 * for them. LightenColor derives the outline of each centre dot from its fill.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.RailCommand.CellRendering;

/// <summary>
/// Renders a track artifact as an SVG string for a palette cell.
/// The canvas appends this via MarkupString inside the SVG container.
/// </summary>
public static partial class CellArtifact
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static MarkupString RenderThreeWay(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // The straight leg overshoots both cell edges by 22% of s. With s = 40, it runs from -8.8
        // to 48.8, so it joins the neighbouring cells.
        var straightPad = s * 0.22f;
        var isStraightActive = ctx.TurnoutState == TurnoutPosition.Normal;
        var isDivergingActive = ctx.TurnoutState == TurnoutPosition.Reverse;

        // In operate mode the straight leg is green when Normal and #555 otherwise. Outside
        // operate mode it is #c0c0c0 whatever the state.
        var straightColor = ctx.IsOperateMode && isStraightActive ? "#44cc44" : ctx.IsOperateMode && !isStraightActive ? "#555" : "#c0c0c0";
        // Both diverging legs use the same Reverse test, so they light yellow or dim together.
        var divNormalColor = ctx.IsOperateMode && isDivergingActive ? "#cccc44" : ctx.IsOperateMode && !isDivergingActive ? "#555" : "#c0c0c0";
        var divReverseColor = ctx.IsOperateMode && isDivergingActive ? "#cccc44" : ctx.IsOperateMode && !isDivergingActive ? "#555" : "#c0c0c0";
        // In operate mode the dot is green for Normal, yellow for Reverse and #555 for any other
        // state. Outside operate mode it is blue.
        var dotColor = ctx.IsOperateMode && isStraightActive ? "#44cc44" : ctx.IsOperateMode && isDivergingActive ? "#cccc44" : ctx.IsOperateMode ? "#555" : "#4488cc";

        sb.Append($"<line x1=\"{F(-straightPad)}\" y1=\"{F(mid)}\" x2=\"{F(s + straightPad)}\" y2=\"{F(mid)}\" stroke=\"{straightColor}\" stroke-width=\"3\"/>");
        // Both diverging legs start one third of the way across on the centre line and end at the
        // top-right and bottom-right corners.
        sb.Append($"<line x1=\"{F(s * 0.33f)}\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"0\" stroke=\"{divNormalColor}\" stroke-width=\"2\"/>");
        sb.Append($"<line x1=\"{F(s * 0.33f)}\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(s)}\" stroke=\"{divReverseColor}\" stroke-width=\"2\"/>");
        sb.Append($"<circle cx=\"{F(s * 0.33f)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.075f)}\" fill=\"{dotColor}\" stroke=\"{LightenColor(dotColor)}\" stroke-width=\"1\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderSwitchCrossover(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var isMainActive = ctx.TurnoutState == TurnoutPosition.Normal;
        var isCrossoverActive = ctx.TurnoutState == TurnoutPosition.Reverse;

        var mainColor = ctx.IsOperateMode && isMainActive ? "#44cc44" : ctx.IsOperateMode && !isMainActive ? "#555" : "#c0c0c0";
        var xoverColor = ctx.IsOperateMode && isCrossoverActive ? "#cccc44" : ctx.IsOperateMode && !isCrossoverActive ? "#555" : "#c0c0c0";
        var dotColor = ctx.IsOperateMode && isMainActive ? "#44cc44" : ctx.IsOperateMode && isCrossoverActive ? "#cccc44" : ctx.IsOperateMode ? "#555" : "#4488cc";

        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{mainColor}\" stroke-width=\"3\"/>");
        // The diagonal runs from (0.2s, 0.8s) to (0.8s, 0.2s) without using mid. It crosses the
        // main line at the dot only when mid equals s/2.
        sb.Append($"<line x1=\"{F(s * 0.2f)}\" y1=\"{F(s * 0.8f)}\" x2=\"{F(s * 0.8f)}\" y2=\"{F(s * 0.2f)}\" stroke=\"{xoverColor}\" stroke-width=\"2\"/>");
        sb.Append($"<circle cx=\"{F(s * 0.5f)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.06f)}\" fill=\"{dotColor}\" stroke=\"{LightenColor(dotColor)}\" stroke-width=\"1\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderTurntable(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // With s = 40 and mid = 20, the radius is 15.2, so the bar spans 4.8 to 35.2 and the stubs
        // fill the gaps from the cell edges to the disc edge.
        var discRadius = s * 0.38f;
        // Unlike the turnouts, Normal is green and Unknown yellow in every mode. Any other state
        // is green in operate mode and grey otherwise.
        var discColor = ctx.TurnoutState == TurnoutPosition.Normal ? "#44cc44" :
                        ctx.TurnoutState == TurnoutPosition.Unknown ? "#cccc44" :
                        ctx.IsOperateMode ? "#44cc44" : "#c0c0c0";

        // Disc circle
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(discRadius)}\" fill=\"none\" stroke=\"#666\" stroke-width=\"2\" stroke-dasharray=\"4,3\"/>");

        // Disc bar (current lead through disc)
        sb.Append($"<line x1=\"{F(mid - discRadius)}\" y1=\"{F(mid)}\" x2=\"{F(mid + discRadius)}\" y2=\"{F(mid)}\" stroke=\"{discColor}\" stroke-width=\"3\"/>");

        // Pivot center dot
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.07f)}\" fill=\"{discColor}\" stroke=\"{LightenColor(discColor)}\" stroke-width=\"1.5\"/>");

        // Stub tracks (leading from disc edge to cell edge)
        var stubColor = ctx.IsOperateMode ? "#333" : "#555";
        // The horizontal stubs take the disc colour in operate mode and #888 otherwise. The
        // vertical stubs use stubColor, which is darker in operate mode.
        var awayColor = ctx.IsOperateMode ? discColor : "#888";
        sb.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(mid - discRadius)}\" y2=\"{F(mid)}\" stroke=\"{awayColor}\" stroke-width=\"1.5\"/>");
        sb.Append($"<line x1=\"{F(mid + discRadius)}\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{awayColor}\" stroke-width=\"1.5\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(mid - discRadius)}\" stroke=\"{stubColor}\" stroke-width=\"1\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid + discRadius)}\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"{stubColor}\" stroke-width=\"1\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderTransferTable(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // The transfer table ignores TurnoutState; only operate mode changes the colour of the
        // centre line.
        var platformColor = ctx.IsOperateMode ? "#44cc44" : "#c0c0c0";

        // Transfer bridge outline
        sb.Append($"<rect x=\"{F(s * 0.05f)}\" y=\"{F(s * 0.12f)}\" width=\"{F(s * 0.9f)}\" height=\"{F(s * 0.76f)}\" fill=\"none\" stroke=\"#666\" stroke-width=\"2\" stroke-dasharray=\"4,3\"/>");

        // Inner bridge platform
        sb.Append($"<rect x=\"{F(s * 0.35f)}\" y=\"{F(s * 0.25f)}\" width=\"{F(s * 0.3f)}\" height=\"{F(s * 0.5f)}\" fill=\"#222\" stroke=\"#888\" stroke-width=\"1.5\" rx=\"2\"/>");

        // Center transfer platform/endpoint line
        sb.Append($"<line x1=\"{F(s * 0.35f)}\" y1=\"{F(mid)}\" x2=\"{F(s * 0.65f)}\" y2=\"{F(mid)}\" stroke=\"{platformColor}\" stroke-width=\"3\"/>");

        // Connector tracks on both sides
        sb.Append($"<line x1=\"{F(s * 0.05f)}\" y1=\"{F(s * 0.25f)}\" x2=\"{F(s * 0.05f)}\" y2=\"{F(s * 0.75f)}\" stroke=\"#555\" stroke-width=\"1.5\"/>");
        // The connectors are vertical lines at 5% and 95% of s, on the outline's left and right
        // edges, spanning y from 0.25s to 0.75s.
        sb.Append($"<line x1=\"{F(s * 0.95f)}\" y1=\"{F(s * 0.25f)}\" x2=\"{F(s * 0.95f)}\" y2=\"{F(s * 0.75f)}\" stroke=\"#555\" stroke-width=\"1.5\"/>");

        return new MarkupString(sb.ToString());
    }
}
