/*
 * Builds SVG fragments for one grid cell and wraps each in a MarkupString, so a Razor view can
 * emit the markup as it stands. Every size and position is derived from the cell size in the
 * render context and its midpoint, so the same drawing scales to any cell. Building codes choose a
 * fill color and a three-letter label for one shared drawing. Connector and control codes are
 * dispatched to one private drawing method per code, and any unmatched code gets a dashed outline.
 * Control drawings read the control state only in operate mode; outside it they draw their idle
 * look.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.RailCommand.CellRendering;

/// <summary>
/// Renders SVG artifacts for buildings, connectors, and control panel cells.
/// Each Render* method returns inner SVG markup centered on the cell.
/// </summary>
public static partial class CellArtifact
{
    // ── Buildings ────────────────────────────────────────────────────────────

    public static MarkupString RenderBuilding(string code, CellRenderContext ctx)
    {
        // Worked example for a 40-unit cell: mid is 20, pad is 3.2, the body rectangle is 33.6
        // square at (3.2, 3.2), the top bar is 6.048 high, and the label font size is 8.736.
        var s = ctx.CellSize;
        var mid = s / 2f;
        // Map building code to fill/label
        var (fill, label) = code switch
        {
            "station" =>            ("#5a3e2b", "STA"),
            "platform" =>           ("#4a4a5a", "PLT"),
            "freight-house" =>      ("#5a4a2a", "FRT"),
            "warehouse" =>          ("#4a5a4a", "WHR"),
            "engine-house" =>       ("#3a3a5a", "ENG"),
            "diesel-shop" =>        ("#3a4a5a", "DSL"),
            "yard-tower" =>         ("#5a5a3a", "YTW"),
            "switch-tower" =>       ("#5a4a3a", "STW"),
            "mill" =>               ("#5a3a3a", "MIL"),
            "grain-elevator" =>     ("#4a5a3a", "GRN"),
            "factory" =>            ("#4a3a5a", "FCT"),
            "mine" =>               ("#3a3a3a", "MNE"),
            "refinery" =>           ("#5a4a3a", "REF"),
            "power-plant" =>        ("#3a5a5a", "PWR"),
            "lumber-yard" =>        ("#5a4a2a", "LMB"),
            "dock" =>               ("#2a4a5a", "DCK"),
            "ice-house" =>          ("#4a5a5a", "ICE"),
            "stockyard" =>          ("#5a3a2a", "STK"),
            _ =>                    ("#444", "BLD"),
        };
        // The unmatched case does not fail: any code missing from the switch draws with a grey
        // fill and the generic label "BLD".
        var sb = new StringBuilder();
        // Padding is 8% of the cell on every side, so the 1.5-wide stroke and the rounded corners
        // fall fully inside the cell.
        var pad = s * 0.08f;
        // Fill rect with padding for border visibility
        var x = pad; var y = pad; var w = s - pad * 2; var h = s - pad * 2;
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" fill=\"{fill}\" stroke=\"#aaa\" stroke-width=\"1.5\" rx=\"2\"/>");
        // Top bar
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h * 0.18f)}\" fill=\"rgba(0,0,0,0.35)\" rx=\"2\"/>");
        // Label
        var fs = F(h * 0.26f);
        // The label comes only from the constant table above, so it is inserted without encoding.
        // The baseline sits 10% of the body height below center, which places the glyphs roughly
        // in the middle vertically; in a 40-unit cell it lands at 23.36.
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + h * 0.1f)}\" text-anchor=\"middle\" fill=\"#ddd\" font-size=\"{fs}\" font-weight=\"bold\" font-family=\"monospace\">{label}</text>");
        return new MarkupString(sb.ToString());
    }

    // ── Connectors ───────────────────────────────────────────────────────────

    public static MarkupString RenderConnector(string code, CellRenderContext ctx)
    {
        var s = ctx.CellSize;
        var mid = s / 2f;
        // Each known code goes to its own drawing method. Any other code, including an empty one,
        // produces a full-cell dashed outline that marks the cell without drawing an artifact.
        return code switch
        {
            "off-page-connector" => RenderOffPageConnector(s, mid, ctx),
            "panel-connector"    => RenderPanelConnector(s, mid, ctx),
            _ => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>"),
        };
    }

    private static MarkupString RenderOffPageConnector(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // DisplayValue is written straight into the text element, so it is HTML-encoded first. A
        // null or empty value falls back to the literal "OPC".
        var label = WebUtility.HtmlEncode(string.IsNullOrEmpty(ctx.DisplayValue) ? "OPC" : ctx.DisplayValue);
        var color = "#cc8844"; // orange

        // Diamond shape (SVG polygon)
        var pad = s * 0.1f;
        // The diamond's vertices sit at the midpoints of a square inset by 10% of the cell, so its
        // width and height both equal the cell minus twice the pad.
        var cx = mid; var cy = mid;
        // Top vertex, right vertex, bottom vertex, left vertex
        var top = pad;
        var right = s - pad;
        var bottom = s - pad;
        var left = pad;
        // For a 40-unit cell the points are (20,4), (36,20), (20,36) and (4,20): top, right,
        // bottom and left, drawn clockwise.
        sb.Append($"<polygon points=\"{F(cx)},{F(top)} {F(right)},{F(cy)} {F(cx)},{F(bottom)} {F(left)},{F(cy)}\" fill=\"#1e1e1e\" stroke=\"{color}\" stroke-width=\"1.5\"/>");
        // Label
        var fs = F((bottom - top) * 0.22f);
        // The +4 baseline shift is a fixed number of units and does not scale with the cell, while
        // the font size scales at 22% of the diamond height. With very small or very large cells
        // the text therefore sits slightly off vertical center.
        sb.Append($"<text x=\"{F(cx)}\" y=\"{F(cy + 4)}\" text-anchor=\"middle\" fill=\"{color}\" font-size=\"{fs}\" font-weight=\"bold\">{label}</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderPanelConnector(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Same labeling rule as the off-page connector: encoded DisplayValue, or "PNL" when the
        // value is null or empty.
        var label = WebUtility.HtmlEncode(string.IsNullOrEmpty(ctx.DisplayValue) ? "PNL" : ctx.DisplayValue);
        var color = "#cc8844";
        var pad = s * 0.08f;
        var top = pad;
        var right = s - pad;
        var bottom = s - pad;
        var left = pad;
        // The inset is measured from the cell edge and is larger than the pad, so the bottom edge
        // is narrower than the top edge.
        var inset = s * 0.2f;
        // The polygon is a trapezoid wider at the top. For a 40-unit cell its points are
        // (3.2,3.2), (36.8,3.2), (32,36.8) and (8,36.8).
        sb.Append($"<polygon points=\"{F(left)},{F(top)} {F(right)},{F(top)} {F(s - inset)},{F(bottom)} {F(inset)},{F(bottom)}\" fill=\"#1e1e1e\" stroke=\"{color}\" stroke-width=\"1.5\"/>");
        var fs = F((bottom - top) * 0.22f);
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + 4)}\" text-anchor=\"middle\" fill=\"{color}\" font-size=\"{fs}\" font-weight=\"bold\">{label}</text>");
        return new MarkupString(sb.ToString());
    }

    // ── Control Panel ────────────────────────────────────────────────────────

    public static MarkupString RenderControl(string code, CellRenderContext ctx)
    {
        var s = ctx.CellSize;
        var mid = s / 2f;
        // "route" and "route-button" share one drawing. Codes not listed, including connector or
        // building codes passed here by mistake, fall through to the dashed placeholder.
        return code switch
        {
            "push-button"           => RenderPushButton(s, mid, ctx),
            "toggle-switch"         => RenderToggleSwitch(s, mid, ctx),
            "on-off-switch"         => RenderOnOffSwitch(s, mid, ctx),
            "route" or "route-button" => RenderRouteButton(s, mid, ctx),
            "turntable-ctrl"        => RenderTurntableCtrl(s, mid, ctx),
            "multi-object"          => RenderMultiObject(s, mid, ctx),
            "switch-lever"          => RenderSwitchLever(s, mid, ctx),
            "signal-lever"          => RenderSignalLever(s, mid, ctx),
            "code-button"           => RenderCodeButton(s, mid, ctx),
            "fleet-button"          => RenderFleetButton(s, mid, ctx),
            "call-on-button"        => RenderCallOnButton(s, mid, ctx),
            "approach-lock-release" => RenderApproachLockRelease(s, mid, ctx),
            "track-power-switch"    => RenderTrackPowerSwitch(s, mid, ctx),
            "emergency-stop"        => RenderEmergencyStop(s, mid, ctx),
            _ => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>"),
        };
    }

    // ── Individual control renders ──────────────────────────────────────────

    private static MarkupString RenderPushButton(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Active counts only in operate mode. Outside it the button always draws the idle blue
        // without the halo, whatever the stored state is.
        var active = ctx.IsOperateMode && ctx.ControlState == ControlState.Active;
        var color = active ? "#6ab0ff" : "#4488cc";
        var ringR = s * 0.32f;
        var dotR = s * 0.18f;
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(ringR)}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"2\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(dotR)}\" fill=\"{color}\" stroke=\"none\"/>");
        if (active)
        {
            // The halo is a third, faint ring 6% of the cell outside the main ring, added only
            // while active; the two base circles are drawn in both states.
            sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(ringR + s * 0.06f)}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"1.5\" opacity=\"0.4\"/>");
        }
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderToggleSwitch(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // The track is a pill: its corner radius is half its height. For a 40-unit cell it is 24
        // by 12 at (8,14) with a radius of 6.
        var w = s * 0.6f; var h = s * 0.3f;
        var x = mid - w / 2f; var y = mid - h / 2f;
        var r = h / 2f;
        var isOn = ctx.IsOperateMode && ctx.ControlState == ControlState.On;
        var fill = isOn ? "#44cc44" : "#4488cc";
        var knobR = h * 0.4f;
        // The knob sits near the right end when on and near the left end when off, 4% of the cell
        // in from the inner curve. For a 40-unit cell the knob radius is 4.8 and its center is at
        // x 25.6 (on) or 14.4 (off).
        var on = isOn ? x + w - knobR - s * 0.04f : x + knobR + s * 0.04f;
        var centerY = mid;
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"{F(r)}\" ry=\"{F(r)}\" fill=\"{fill}\" stroke=\"none\"/>");
        sb.Append($"<circle cx=\"{F(on)}\" cy=\"{F(centerY)}\" r=\"{F(knobR)}\" fill=\"#ffffff\" stroke=\"none\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderOnOffSwitch(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var w = s * 0.5f; var h = s * 0.5f;
        var x = mid - w / 2f; var y = mid - h / 2f;
        var isOn = ctx.IsOperateMode && ctx.ControlState == ControlState.On;
        var fill = isOn ? "#44cc44" : "#4488cc";
        // Uses the power-switch glyphs: "I" for on and "O" for any other state, including every
        // state outside operate mode.
        var label = isOn ? "I" : "O";
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"3\" ry=\"3\" fill=\"{fill}\" stroke=\"none\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + 4)}\" text-anchor=\"middle\" fill=\"#ffffff\" font-size=\"{F(h * 0.45f)}\" font-weight=\"bold\">{label}</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderRouteButton(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var w = s * 0.65f; var h = s * 0.35f;
        var x = mid - w / 2f; var y = mid - h / 2f;
        // Three colors in operate mode: On is green, Active is red, and any other state is blue.
        // Outside operate mode the button is always blue.
        var fill = ctx.IsOperateMode ? ctx.ControlState switch
        {
            ControlState.On => "#44cc44",
            ControlState.Active => "#cc4444",
            _ => "#4488cc",
        } : "#4488cc";
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"3\" ry=\"3\" fill=\"{fill}\" stroke=\"none\"/>");
        // throw-bar line
        sb.Append($"<line x1=\"{F(x + s * 0.06f)}\" y1=\"{F(mid)}\" x2=\"{F(x + w - s * 0.06f)}\" y2=\"{F(mid)}\" stroke=\"#ffffff\" stroke-width=\"2\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderTurntableCtrl(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var r = s * 0.3f;
        var dotR = s * 0.06f;
        // Only the Active state changes this drawing: the color turns yellow and a rotation arc is
        // added.
        var isActive = ctx.IsOperateMode && ctx.ControlState == ControlState.Active;
        var fill = isActive ? "#cccc44" : "#4488cc";
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r)}\" fill=\"none\" stroke=\"{fill}\" stroke-width=\"2\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(dotR)}\" fill=\"{fill}\" stroke=\"none\"/>");
        if (isActive)
        {
            // The arc radius is 5% of the cell larger than the dial, so the arc clears the dial
            // outline.
            var arrowR = r + s * 0.05f;
            var ex = mid + arrowR; var ey = mid;
            // The SVG arc starts at the top of the circle and ends at its right side. The sweep
            // flag of 1 draws it clockwise as a quarter circle; for a 40-unit cell it runs from
            // (20,6) to (34,20) with radius 14.
            sb.Append($"<path d=\"M {F(mid)} {F(mid - arrowR)} A {F(arrowR)} {F(arrowR)} 0 0 1 {F(ex)} {F(ey)}\" fill=\"none\" stroke=\"{fill}\" stroke-width=\"1.5\" stroke-linecap=\"round\"/>");
        }
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderMultiObject(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var fill = "#4488cc";
        // Three nested rects to suggest "multiple"
        var pad1 = s * 0.08f;
        // The three squares shrink inward with pads of 8%, 18% and 30% of the cell. For a 40-unit
        // cell their sides are 33.6, 25.6 and 16, and only the innermost is filled, at 40%
        // opacity.
        var w1 = s - pad1 * 2; var h1 = s - pad1 * 2;
        sb.Append($"<rect x=\"{F(pad1)}\" y=\"{F(pad1)}\" width=\"{F(w1)}\" height=\"{F(h1)}\" rx=\"2\" ry=\"2\" fill=\"none\" stroke=\"{fill}\" stroke-width=\"1.5\"/>");
        var pad2 = s * 0.18f;
        var w2 = s - pad2 * 2; var h2 = s - pad2 * 2;
        sb.Append($"<rect x=\"{F(pad2)}\" y=\"{F(pad2)}\" width=\"{F(w2)}\" height=\"{F(h2)}\" rx=\"2\" ry=\"2\" fill=\"none\" stroke=\"{fill}\" stroke-width=\"1.5\"/>");
        var pad3 = s * 0.3f;
        var w3 = s - pad3 * 2; var h3 = s - pad3 * 2;
        sb.Append($"<rect x=\"{F(pad3)}\" y=\"{F(pad3)}\" width=\"{F(w3)}\" height=\"{F(h3)}\" rx=\"2\" ry=\"2\" fill=\"{fill}\" stroke=\"none\" opacity=\"0.4\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderSwitchLever(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // This lever has two positions. On means reversed (R); every other state, and every state
        // outside operate mode, shows normal (N).
        var isActive = ctx.IsOperateMode && ctx.ControlState == ControlState.On;
        var w = s * 0.6f; var h = s * 0.7f;
        var x = mid - w / 2f; var y = mid - h / 2f;
        // Panel background
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"3\" fill=\"#1a1a1a\" stroke=\"#555\" stroke-width=\"1\"/>");
        // N position
        sb.Append($"<text x=\"{F(mid - w * 0.28f)}\" y=\"{F(mid - h * 0.28f)}\" text-anchor=\"middle\" fill=\"#888\" font-size=\"{F(s * 0.12f)}\" font-weight=\"bold\">N</text>");
        // R position
        sb.Append($"<text x=\"{F(mid + w * 0.28f)}\" y=\"{F(mid - h * 0.28f)}\" text-anchor=\"middle\" fill=\"#888\" font-size=\"{F(s * 0.12f)}\" font-weight=\"bold\">R</text>");
        // Track
        sb.Append($"<rect x=\"{F(mid - w * 0.35f)}\" y=\"{F(mid - s * 0.02f)}\" width=\"{F(w * 0.7f)}\" height=\"{F(s * 0.04f)}\" fill=\"#333\" rx=\"1\"/>");
        // Lever knob
        var knobX = isActive ? mid + w * 0.2f : mid - w * 0.2f;
        sb.Append($"<circle cx=\"{F(knobX)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.07f)}\" fill=\"{(isActive ? "#cccc44" : "#ccc")}\" stroke=\"#666\" stroke-width=\"1\"/>");
        // Indicator lights
        var indN = !isActive ? "#22cc22" : "#222";
        // Exactly one indicator is lit at a time: the N light is green unless the lever is
        // reversed, and the R light is yellow only when it is.
        sb.Append($"<circle cx=\"{F(mid - w * 0.28f)}\" cy=\"{F(mid + h * 0.25f)}\" r=\"{F(s * 0.045f)}\" fill=\"{indN}\"/>");
        var indR = isActive ? "#cccc44" : "#222";
        sb.Append($"<circle cx=\"{F(mid + w * 0.28f)}\" cy=\"{F(mid + h * 0.25f)}\" r=\"{F(s * 0.045f)}\" fill=\"{indR}\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderSignalLever(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Outside operate mode the state is forced to Inactive, so the knob centers and both
        // lights go dark.
        var state = ctx.IsOperateMode ? ctx.ControlState : ControlState.Inactive;
        var w = s * 0.6f; var h = s * 0.7f;
        var x = mid - w / 2f; var y = mid - h / 2f;
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"3\" fill=\"#1a1a1a\" stroke=\"#555\" stroke-width=\"1\"/>");
        sb.Append($"<text x=\"{F(mid - w * 0.28f)}\" y=\"{F(mid - h * 0.28f)}\" text-anchor=\"middle\" fill=\"#888\" font-size=\"{F(s * 0.12f)}\" font-weight=\"bold\">L</text>");
        sb.Append($"<text x=\"{F(mid + w * 0.28f)}\" y=\"{F(mid - h * 0.28f)}\" text-anchor=\"middle\" fill=\"#888\" font-size=\"{F(s * 0.12f)}\" font-weight=\"bold\">R</text>");
        sb.Append($"<rect x=\"{F(mid - w * 0.35f)}\" y=\"{F(mid - s * 0.02f)}\" width=\"{F(w * 0.7f)}\" height=\"{F(s * 0.04f)}\" fill=\"#333\" rx=\"1\"/>");
        // This lever has three positions: On moves the knob right, Active moves it left, and any
        // other state leaves it centered.
        var knobX = state == ControlState.On ? mid + w * 0.2f
            : state == ControlState.Active ? mid - w * 0.2f : mid;
        sb.Append($"<circle cx=\"{F(knobX)}\" cy=\"{F(mid)}\" r=\"{F(s * 0.07f)}\" fill=\"#ccc\" stroke=\"#666\" stroke-width=\"1\"/>");
        // Each light matches one knob position, and both lights are green when lit. In the
        // centered position neither light is lit.
        var indL = state == ControlState.Active ? "#22cc22" : "#222";
        var indR = state == ControlState.On ? "#22cc22" : "#222";
        sb.Append($"<circle cx=\"{F(mid - w * 0.28f)}\" cy=\"{F(mid + h * 0.25f)}\" r=\"{F(s * 0.045f)}\" fill=\"{indL}\"/>");
        sb.Append($"<circle cx=\"{F(mid + w * 0.28f)}\" cy=\"{F(mid + h * 0.25f)}\" r=\"{F(s * 0.045f)}\" fill=\"{indR}\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderCodeButton(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // The code and call-on buttons respond to Active, while the fleet button responds to On.
        // Each draws a dim fill otherwise and a bright fill in its lit state.
        var isActive = ctx.IsOperateMode && ctx.ControlState == ControlState.Active;
        var ringR = s * 0.22f;
        // The grey outer disc is 6% of the cell wider than the colored face, which gives the
        // button a bezel.
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(ringR + s * 0.06f)}\" fill=\"#333\" stroke=\"#555\" stroke-width=\"1\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(ringR)}\" fill=\"{(isActive ? "#22cc22" : "#2a5a2a")}\" stroke=\"#4a8a4a\" stroke-width=\"1.5\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.04f)}\" text-anchor=\"middle\" fill=\"#fff\" font-size=\"{F(s * 0.11f)}\" font-weight=\"bold\">CODE</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderFleetButton(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // This button lights on On rather than Active, unlike the code and call-on buttons.
        var isActive = ctx.IsOperateMode && ctx.ControlState == ControlState.On;
        var ringR = s * 0.22f;
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(ringR + s * 0.06f)}\" fill=\"#333\" stroke=\"#555\" stroke-width=\"1\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(ringR)}\" fill=\"{(isActive ? "#4488cc" : "#2a4a6a")}\" stroke=\"#5a8aba\" stroke-width=\"1.5\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.04f)}\" text-anchor=\"middle\" fill=\"#fff\" font-size=\"{F(s * 0.09f)}\" font-weight=\"bold\">FLEET</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderCallOnButton(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var isActive = ctx.IsOperateMode && ctx.ControlState == ControlState.Active;
        var ringR = s * 0.22f;
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(ringR + s * 0.06f)}\" fill=\"#333\" stroke=\"#555\" stroke-width=\"1\"/>");
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(ringR)}\" fill=\"{(isActive ? "#cccc44" : "#4a4a2a")}\" stroke=\"#8a8a4a\" stroke-width=\"1.5\"/>");
        // The font size shrinks as the label gets longer (11%, 9% and 8% of the cell for CODE,
        // FLEET and CALL ON), so each label fits inside the same face radius.
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.04f)}\" text-anchor=\"middle\" fill=\"#fff\" font-size=\"{F(s * 0.08f)}\" font-weight=\"bold\">CALL ON</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderApproachLockRelease(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        var isActive = ctx.IsOperateMode && ctx.ControlState == ControlState.Active;
        var w = s * 0.5f; var h = s * 0.35f;
        var x = mid - w / 2f; var y = mid - h / 2f;
        // Active switches the fill from dark brown to bright amber; the outline and label stay the
        // same in both states.
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"3\" fill=\"{(isActive ? "#cc8800" : "#4a3a1a")}\" stroke=\"#8a6a3a\" stroke-width=\"1.5\"/>");
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.035f)}\" text-anchor=\"middle\" fill=\"#fff\" font-size=\"{F(s * 0.08f)}\" font-weight=\"bold\">A.L.R.</text>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderTrackPowerSwitch(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Only On lights the icon green. Every other state, and every state outside operate mode,
        // draws it grey.
        var isOn = ctx.IsOperateMode && ctx.ControlState == ControlState.On;
        var w = s * 0.55f; var h = s * 0.55f;
        var x = mid - w / 2f; var y = mid - h / 2f;
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"3\" fill=\"#1a1a1a\" stroke=\"#555\" stroke-width=\"1\"/>");
        // Power icon
        var iconR = s * 0.14f;
        // The ring sits 2% of the cell below the center, leaving room for the stem above.
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid + s * 0.02f)}\" r=\"{F(iconR)}\" fill=\"none\" stroke=\"{(isOn ? "#22cc22" : "#666")}\" stroke-width=\"2\"/>");
        // The vertical stem runs from 0.3 to 1.3 icon radii above the center, so it crosses the
        // top of the ring like a power symbol. For a 40-unit cell the radius is 5.6 and the stem
        // spans y 18.32 down to 12.72.
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid - iconR * 0.3f)}\" x2=\"{F(mid)}\" y2=\"{F(mid - iconR * 1.3f)}\" stroke=\"{(isOn ? "#22cc22" : "#666")}\" stroke-width=\"2\"/>");
        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderEmergencyStop(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Active only brightens the red of the inner button. The dark outer ring, 4% of the cell
        // wider, and the STOP label are drawn the same way in both states.
        var isActive = ctx.IsOperateMode && ctx.ControlState == ControlState.Active;
        var r = s * 0.3f;
        // Outer ring
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r + s * 0.04f)}\" fill=\"#4a0000\" stroke=\"#888\" stroke-width=\"1.5\"/>");
        // Inner button
        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(r)}\" fill=\"{(isActive ? "#ff2222" : "#cc0000")}\" stroke=\"#aa0000\" stroke-width=\"1\"/>");
        // The STOP baseline sits 4% of the cell below center, a shift that scales with the cell
        // unlike the fixed +4 used by the connector labels.
        sb.Append($"<text x=\"{F(mid)}\" y=\"{F(mid + s * 0.04f)}\" text-anchor=\"middle\" fill=\"#fff\" font-size=\"{F(s * 0.12f)}\" font-weight=\"bold\">STOP</text>");
        return new MarkupString(sb.ToString());
    }
}
