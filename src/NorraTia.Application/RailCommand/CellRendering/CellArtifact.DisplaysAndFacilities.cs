/*
 * Turns a string code plus a cell context into an SVG fragment that fills one square atlas cell,
 * wrapped in a Blazor MarkupString so it is emitted as raw markup. RenderDisplay and
 * RenderFacility each pick a private renderer by exact, case-sensitive code match, and fall back
 * to a dashed outline for any other code. Display renderers draw a frame and then print
 * ctx.DisplayValue, HTML-encoded, or a fixed default when it is null or empty; indicator renderers
 * instead colour lamps from the control state or signal aspect. Facility renderers take only the
 * size and draw fixed glyphs. Later elements paint over earlier ones, so the append order inside
 * each renderer sets what is visible.
 */
using Microsoft.AspNetCore.Components;
using NorraTia.Domain.Enums.RailCommand;
using System.Net;
using System.Text;

namespace NorraTia.Application.RailCommand.CellRendering;

/// <summary>
/// SVG renderers for Cell Artifacts — text rendering objects that display runtime values
/// inside an atlas cell: labels, readouts, boxes, counters, images, symbols.
/// </summary>
public static partial class CellArtifact
{
    /// <summary>
    /// Dispatches a display code to its renderer, passing the cell size and its centre so every
    /// renderer scales to the same square.
    /// </summary>
    public static MarkupString RenderDisplay(string code, CellRenderContext ctx)
    {
        // All geometry below is a fraction of s, so one renderer works at any cell size; mid is
        // both the x and y centre because the cell is square.
        var s = ctx.CellSize;
        var mid = s / 2f;

        switch (code)
        {
            case "text-label":
                return RenderTextLabel(s, mid, ctx);
            case "traffic-box":
                return RenderTrafficBox(s, mid, ctx);
            case "counter":
                return RenderCounter(s, mid, ctx);
            case "image":
                return RenderImagePlaceholder(s, mid, ctx);
            case "symbol":
                return RenderSymbol(s, mid, ctx);

            case "name-plate":
                return RenderNamePlate(s, mid, ctx);
            case "milepost-marker":
                return RenderMilepostMarker(s, mid, ctx);

            case "occupancy-indicator":
                return RenderOccupancyIndicator(s, mid, ctx);
            case "turnout-indicator":
                return RenderTurnoutIndicator(s, mid, ctx);
            case "signal-indicator":
                return RenderSignalIndicator(s, mid, ctx);

            case "clock-display":
                return RenderClockDisplay(s, mid, ctx);
            case "train-id-plate":
                return RenderTrainIdPlate(s, mid, ctx);
            case "speed-display":
                return RenderSpeedDisplay(s, mid, ctx);

            // An unrecognised code, null included, yields a dashed square the size of the cell
            // rather than throwing, so a bad code still shows an empty placeholder in the atlas.
            default:
                return new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>");
        }
    }

    // ------------------------------------------------------------------ //
    //  Artifact renderers
    // ------------------------------------------------------------------ //

    private static MarkupString RenderTextLabel(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // MarkupString is written out without encoding, so the runtime value must be encoded here
        // before it is spliced into the text element; only the literal fallback is inserted as is.
        var label = string.IsNullOrEmpty(ctx.DisplayValue) ? "Label" : WebUtility.HtmlEncode(ctx.DisplayValue);

        // Dark background bar
        var barX = s * 0.08f;
        // The bar is inset by 8% on both sides and centred vertically; with s = 40, barX = 3.2,
        // barW = 33.6, barH = 15.2 and barY = 12.4.
        var barW = s - barX * 2;
        var barH = s * 0.38f;
        var barY = mid - barH / 2;

        sb.Append($@"<rect x=""{F(barX)}"" y=""{F(barY)}"" width=""{F(barW)}"" height=""{F(barH)}"" rx=""2"" ry=""2"" fill=""#2a2a2a"" stroke=""#888"" stroke-width=""1""/>");
        // The text is centred horizontally by text-anchor, and its baseline sits a fixed 4 units
        // below centre whatever the cell size; font size is half the bar height, 7.6 at s = 40.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + 4)}"" text-anchor=""middle"" fill=""#cccccc"" font-size=""{F(barH * 0.5f)}"">{label}</text>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderTrafficBox(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Null or empty DisplayValue shows "OK"; anything else is encoded before use.
        var status = string.IsNullOrEmpty(ctx.DisplayValue) ? "OK" : WebUtility.HtmlEncode(ctx.DisplayValue);

        // The box is inset 6% on every side, so width and height are both 88% of s; 35.2 at s =
        // 40.
        var boxW = s - (s * 0.06f * 2);
        var boxH = s - (s * 0.06f * 2);

        sb.Append($@"<rect x=""{F(s * 0.06f)}"" y=""{F(s * 0.06f)}"" width=""{F(boxW)}"" height=""{F(boxH)}"" rx=""2"" ry=""2"" fill=""#1e1e1e"" stroke=""#666"" stroke-width=""1""/>");

        // The top 38% of the box is a darker header strip drawn over the box, sharing its top-left
        // corner and width.
        var statusH = boxH * 0.38f;
        sb.Append($@"<rect x=""{F(s * 0.06f)}"" y=""{F(s * 0.06f)}"" width=""{F(boxW)}"" height=""{F(statusH)}"" rx=""2"" ry=""2"" fill=""#333"" stroke=""none""/>");
        // The "Status" caption sits at 65% down the header strip; with s = 40, statusH = 13.376
        // and the baseline is at 2.4 + 8.69 ≈ 11.09.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(s * 0.06f + statusH * 0.65f)}"" text-anchor=""middle"" fill=""#aaaaaa"" font-size=""{F(statusH * 0.5f)}"">Status</text>");
        // The value is placed 60% down the area below the header and sized to half of that area,
        // so a longer value is not shrunk to fit and may overflow the box.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(s * 0.06f + statusH + (boxH - statusH) * 0.6f)}"" text-anchor=""middle"" fill=""#cccccc"" font-size=""{F((boxH - statusH) * 0.5f)}"">{status}</text>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderCounter(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Defaults to "0" when no value is supplied.
        var val = string.IsNullOrEmpty(ctx.DisplayValue) ? "0" : WebUtility.HtmlEncode(ctx.DisplayValue);

        // The counter is inset 10% per side and is 45% of the cell tall, centred; at s = 40 it
        // spans x 4 to 36 and y 11 to 29.
        var w = s - (s * 0.1f * 2);
        var h = s * 0.45f;
        var x = s * 0.1f;
        var y = mid - h / 2;

        sb.Append($@"<rect x=""{F(x)}"" y=""{F(y)}"" width=""{F(w)}"" height=""{F(h)}"" rx=""2"" ry=""2"" fill=""#1e1e1e"" stroke=""#888"" stroke-width=""1""/>");
        // Green monospace digits, with the baseline a fixed 5 units below centre and font size 55%
        // of the box height.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + 5f)}"" text-anchor=""middle"" fill=""#44cc44"" font-size=""{F(h * 0.55f)}"" font-family=""monospace"">{val}</text>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderImagePlaceholder(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // frameX serves as both x and y inset and both dimensions subtract it twice, so the frame
        // is always square.
        var frameX = s * 0.08f;
        var frameW = s - frameX * 2;
        var frameH = s - frameX * 2;

        sb.Append($@"<rect x=""{F(frameX)}"" y=""{F(frameX)}"" width=""{F(frameW)}"" height=""{F(frameH)}"" rx=""2"" ry=""2"" fill=""#2a2a2a"" stroke=""#666"" stroke-width=""1""/>");

        // Mountain icon
        var baseY = frameX + frameH - s * 0.12f;
        // The icon spans the frame width less a further 8% of s on each side, and baseY sits 12%
        // of s above the frame's bottom edge.
        var left = frameX + s * 0.08f;
        var right = frameX + frameW - s * 0.08f;
        // Each peak is placed as a fraction of the left–right span; the right peak is higher, 50%
        // of the frame height versus 35%.
        var peak1X = left + (right - left) * 0.3f;
        var peak1Y = baseY - frameH * 0.35f;
        var peak2X = left + (right - left) * 0.65f;
        var peak2Y = baseY - frameH * 0.5f;

        // Left peak
        sb.Append($@"<polygon points=""{F(left)},{F(baseY)} {F(peak1X)},{F(peak1Y)} {F(left + (right - left) * 0.55f)},{F(baseY)}"" fill=""#444"" stroke=""none""/>");
        // Right peak
        sb.Append($@"<polygon points=""{F(left + (right - left) * 0.35f)},{F(baseY)} {F(peak2X)},{F(peak2Y)} {F(right)},{F(baseY)}"" fill=""#555"" stroke=""none""/>");
        // Sun
        var sunR = s * 0.07f;
        // The sun sits in the upper right of the frame, at 80% across and 22% down, with radius 7%
        // of s; this renderer reads nothing from ctx, so the icon is the same for every context.
        var sunX = frameX + frameW * 0.8f;
        var sunY = frameX + frameH * 0.22f;
        sb.Append($@"<circle cx=""{F(sunX)}"" cy=""{F(sunY)}"" r=""{F(sunR)}"" fill=""#cccc44"" stroke=""none""/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderSymbol(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Falls back to "SYM" when no symbol code is supplied.
        var code = string.IsNullOrEmpty(ctx.DisplayValue) ? "SYM" : WebUtility.HtmlEncode(ctx.DisplayValue);

        // A square inset 8% per side with no fill and a dashed stroke, so only its outline shows
        // over whatever lies beneath.
        var boxW = s - (s * 0.08f * 2);
        var boxH = s - (s * 0.08f * 2);
        var boxX = s * 0.08f;
        var boxY = s * 0.08f;

        sb.Append($@"<rect x=""{F(boxX)}"" y=""{F(boxY)}"" width=""{F(boxW)}"" height=""{F(boxH)}"" rx=""2"" ry=""2"" fill=""none"" stroke=""#888"" stroke-width=""1"" stroke-dasharray=""4,2""/>");
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + 4)}"" text-anchor=""middle"" fill=""#aaaaaa"" font-size=""{F(boxH * 0.28f)}"">{code}</text>");

        return new MarkupString(sb.ToString());
    }

    // ------------------------------------------------------------------ //
    //  Name Plate & Milepost
    // ------------------------------------------------------------------ //

    private static MarkupString RenderNamePlate(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Falls back to "STATION" when no name is supplied.
        var name = string.IsNullOrEmpty(ctx.DisplayValue) ? "STATION" : WebUtility.HtmlEncode(ctx.DisplayValue);

        // The plate is 88% of the cell wide and 36% tall, centred vertically; at s = 40 it is 35.2
        // by 14.4, starting at y = 12.8.
        var barW = s - (s * 0.06f * 2);
        var barH = s * 0.36f;
        var barX = s * 0.06f;
        var barY = mid - barH / 2;

        // Yellow nameplate background
        sb.Append($@"<rect x=""{F(barX)}"" y=""{F(barY)}"" width=""{F(barW)}"" height=""{F(barH)}"" rx=""1"" fill=""#8b7d3c"" stroke=""#a89848"" stroke-width=""1.5""/>");
        // Inner panel
        sb.Append($@"<rect x=""{F(barX + 2f)}"" y=""{F(barY + 2f)}"" width=""{F(barW - 4f)}"" height=""{F(barH - 4f)}"" rx=""1"" fill=""#a89848"" stroke=""none""/>");
        // The inner panel is inset a fixed 2 units on each side, so the outer rect shows only as a
        // border; the bold serif name is drawn last so it sits above both rects.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + 3)}"" text-anchor=""middle"" fill=""#2a2400"" font-size=""{F(barH * 0.4f)}"" font-weight=""bold"" font-family=""serif"">{name}</text>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderMilepostMarker(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Falls back to "MP" when no milepost value is supplied.
        var mp = string.IsNullOrEmpty(ctx.DisplayValue) ? "MP" : WebUtility.HtmlEncode(ctx.DisplayValue);

        // Post
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(mid)}"" x2=""{F(mid)}"" y2=""{F(s * 0.85f)}"" stroke=""#888"" stroke-width=""1.5""/>");
        // The post line starts at the centre and runs down to 85% of the cell, and the plate is
        // drawn after it with its bottom edge at mid, so the plate sits on top of the post.
        var plateW = s * 0.35f;
        var plateH = s * 0.25f;
        sb.Append($@"<rect x=""{F(mid - plateW / 2)}"" y=""{F(mid - plateH)}"" width=""{F(plateW)}"" height=""{F(plateH)}"" fill=""#333"" stroke=""#666"" stroke-width=""1"" rx=""1""/>");
        // The text baseline is a quarter of the plate height above the plate bottom; with s = 40,
        // plateH = 10 and the baseline is at y = 17.5.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid - plateH * 0.25f)}"" text-anchor=""middle"" fill=""#ccc"" font-size=""{F(plateH * 0.6f)}"" font-family=""monospace"">{mp}</text>");

        return new MarkupString(sb.ToString());
    }

    // ------------------------------------------------------------------ //
    //  Occupancy / Turnout / Signal Indicators
    // ------------------------------------------------------------------ //

    private static MarkupString RenderOccupancyIndicator(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // A lit lamp requires both operate mode and an Active control state; in any other mode or
        // state the lamp shows its dim, unlit colour.
        var occupied = ctx.IsOperateMode && ctx.ControlState == ControlState.Active;
        // Radius is 20% of the cell; the backing disc is 4% of s larger, so it shows as a dark
        // ring around the lamp.
        var r = s * 0.2f;

        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(mid)}"" r=""{F(r + s * 0.04f)}"" fill=""#222"" stroke=""#555"" stroke-width=""1""/>");
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(mid)}"" r=""{F(r)}"" fill=""{(occupied ? "#cc4444" : "#331111")}"" stroke=""none""/>");

        if (occupied)
        {
            // Only when occupied, a faint outer ring at 1.4 times the lamp radius is added around
            // the lit lamp.
            sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(mid)}"" r=""{F(r * 1.4f)}"" fill=""none"" stroke=""#cc4444"" stroke-width=""0.5"" opacity=""0.3""/>");
        }

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderTurnoutIndicator(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Uses the same test as the occupancy lamp: reverse is lit only in operate mode with an
        // Active control state, and normal is lit in every other case.
        var reverse = ctx.IsOperateMode && ctx.ControlState == ControlState.Active;

        // Two lamps of equal radius sit 18% of s either side of centre; exactly one is bright at a
        // time, green for N or yellow for R.
        var normalR = s * 0.14f;
        var normalX = mid - s * 0.18f;
        sb.Append($@"<circle cx=""{F(normalX)}"" cy=""{F(mid)}"" r=""{F(normalR)}"" fill=""{(!reverse ? "#22cc22" : "#112211")}"" stroke=""#444"" stroke-width=""0.5""/>");
        // Each letter is placed below its lamp, one radius plus 10% of s beneath the centre line.
        sb.Append($@"<text x=""{F(normalX)}"" y=""{F(mid + normalR + s * 0.1f)}"" text-anchor=""middle"" fill=""#666"" font-size=""{F(s * 0.09f)}"">N</text>");

        var reverseX = mid + s * 0.18f;
        sb.Append($@"<circle cx=""{F(reverseX)}"" cy=""{F(mid)}"" r=""{F(normalR)}"" fill=""{(reverse ? "#cccc44" : "#222211")}"" stroke=""#444"" stroke-width=""0.5""/>");
        sb.Append($@"<text x=""{F(reverseX)}"" y=""{F(mid + normalR + s * 0.1f)}"" text-anchor=""middle"" fill=""#666"" font-size=""{F(s * 0.09f)}"">R</text>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderSignalIndicator(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // A null aspect becomes default(SignalAspect), which then goes through the same colour
        // mapping as any other value.
        var aspect = ctx.SignalAspect.GetValueOrDefault();

        // Two aspects map to green and two to yellow; every other value, including any added
        // later, falls to red.
        var color = aspect switch
        {
            SignalAspect.ClearGreen or SignalAspect.ApproachMedium => "#22cc22",
            SignalAspect.Restricted or SignalAspect.ApproachSlow => "#cccc44",
            _ => "#cc4444"
        };

        var r = s * 0.18f;
        // The dark backing disc is 3% of s larger than the lamp, leaving a thin bezel around the
        // coloured circle.
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(mid)}"" r=""{F(r + s * 0.03f)}"" fill=""#222"" stroke=""#555"" stroke-width=""1""/>");
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(mid)}"" r=""{F(r)}"" fill=""{color}""/>");

        return new MarkupString(sb.ToString());
    }

    // ------------------------------------------------------------------ //
    //  Display Readouts
    // ------------------------------------------------------------------ //

    private static MarkupString RenderClockDisplay(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Falls back to "12:00" when no time is supplied; the value is shown as given, not parsed
        // or formatted.
        var time = string.IsNullOrEmpty(ctx.DisplayValue) ? "12:00" : WebUtility.HtmlEncode(ctx.DisplayValue);
        // The panel is 70% of the cell wide and 40% tall, centred on mid; at s = 40 it spans x 6
        // to 34 and y 12 to 28.
        var w = s * 0.7f;
        var h = s * 0.4f;

        sb.Append($@"<rect x=""{F(mid - w / 2)}"" y=""{F(mid - h / 2)}"" width=""{F(w)}"" height=""{F(h)}"" rx=""2"" fill=""#0a0a0a"" stroke=""#555"" stroke-width=""1""/>");
        // The baseline is 15% of the panel height below centre, which with a font size of 55% of
        // the height roughly centres the digits vertically.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + h * 0.15f)}"" text-anchor=""middle"" fill=""#22cc22"" font-size=""{F(h * 0.55f)}"" font-family=""monospace"" font-weight=""bold"">{time}</text>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderTrainIdPlate(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Falls back to "---" when no train identifier is supplied.
        var text = string.IsNullOrEmpty(ctx.DisplayValue) ? "---" : WebUtility.HtmlEncode(ctx.DisplayValue);
        var w = s * 0.65f;
        var h = s * 0.3f;

        sb.Append($@"<rect x=""{F(mid - w / 2)}"" y=""{F(mid - h / 2)}"" width=""{F(w)}"" height=""{F(h)}"" rx=""1"" fill=""#e8e8e0"" stroke=""#888"" stroke-width=""1""/>");
        // Dark bold monospace text on the light plate; the baseline is 12% of the plate height
        // below centre.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + h * 0.12f)}"" text-anchor=""middle"" fill=""#111"" font-size=""{F(h * 0.55f)}"" font-weight=""bold"" font-family=""monospace"">{text}</text>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderSpeedDisplay(float s, float mid, CellRenderContext ctx)
    {
        var sb = new StringBuilder();
        // Falls back to "0" when no speed is supplied; the value is shown as given, not parsed.
        var speed = string.IsNullOrEmpty(ctx.DisplayValue) ? "0" : WebUtility.HtmlEncode(ctx.DisplayValue);
        var w = s * 0.5f;
        var h = s * 0.4f;

        sb.Append($@"<rect x=""{F(mid - w / 2)}"" y=""{F(mid - h / 2)}"" width=""{F(w)}"" height=""{F(h)}"" rx=""2"" fill=""#0a0a0a"" stroke=""#555"" stroke-width=""1""/>");
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + h * 0.15f)}"" text-anchor=""middle"" fill=""#cccc44"" font-size=""{F(h * 0.6f)}"" font-family=""monospace"" font-weight=""bold"">{speed}</text>");
        // The unit caption's baseline is at mid + 0.6h, below the panel's bottom edge at mid +
        // 0.5h; at s = 40 that is y = 32 against an edge at 28.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + h * 0.6f)}"" text-anchor=""middle"" fill=""#666"" font-size=""{F(s * 0.08f)}"">MPH</text>");

        return new MarkupString(sb.ToString());
    }


    // ------------------------------------------------------------------ //
    //  Facility Asset renderers
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Renders a facility asset glyph.
    /// </summary>
    public static MarkupString RenderFacility(string code, CellRenderContext ctx)
    {
        // Facility renderers receive only the size and centre, so their glyphs do not depend on
        // any runtime value in the context.
        var s = ctx.CellSize;
        var mid = s / 2f;

        switch (code)
        {
            case "water-tower":
                return RenderWaterTower(s, mid);
            case "water-column":
                return RenderWaterColumn(s, mid);
            case "coal-tipple":
                return RenderCoalTipple(s, mid);
            case "diesel-fuel-rack":
                return RenderDieselFuelRack(s, mid);
            case "sand-house":
                return RenderSandHouse(s, mid);
            case "ash-pit":
                return RenderAshPit(s, mid);
            case "inspection-pit":
                return RenderInspectionPit(s, mid);
            default:
                // Same dashed-square fallback as RenderDisplay, for unrecognised or null facility
                // codes.
                return new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>");
        }
    }

    private static MarkupString RenderWaterTower(float s, float mid)
    {
        var sb = new System.Text.StringBuilder();
        // At s = 40, r = 11.2 and the tank is centred at y = 15.2; legTop = 21.92 lies inside the
        // tank and legBot = 36.
        var r = s * 0.28f;
        var tankY = s * 0.38f;
        var legTop = tankY + r * 0.6f;
        var legBot = s * 0.9f;
        var legR = s * 0.22f;

        sb.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(tankY)}\" r=\"{F(r)}\" fill=\"#4a6a8a\" stroke=\"#aaa\" stroke-width=\"1.5\"/>");
        // A quadratic curve from the tank's left edge to its right, with its control point 1.2
        // radii above the centre, draws the domed roof over the upper half of the tank.
        sb.Append($"<path d=\"M{F(mid - r)},{F(tankY)} Q{F(mid)},{F(tankY - r * 1.2f)} {F(mid + r)},{F(tankY)}\" fill=\"#5a7a9a\" stroke=\"#aaa\" stroke-width=\"1\"/>");

        // Legs
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(tankY + r)}\" x2=\"{F(mid)}\" y2=\"{F(legTop + (legBot - legTop) * 0.4f)}\" stroke=\"#888\" stroke-width=\"2\"/>");
        // The two splayed legs start at legTop and spread 22% of s either side; being appended
        // after the tank, they paint over it where they overlap.
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(legTop)}\" x2=\"{F(mid - legR)}\" y2=\"{F(legBot)}\" stroke=\"#888\" stroke-width=\"1.5\"/>");
        sb.Append($"<line x1=\"{F(mid)}\" y1=\"{F(legTop)}\" x2=\"{F(mid + legR)}\" y2=\"{F(legBot)}\" stroke=\"#888\" stroke-width=\"1.5\"/>");
        // The ground line is 20% wider than the leg spread, so the leg feet rest inside it.
        sb.Append($"<line x1=\"{F(mid - legR * 1.2f)}\" y1=\"{F(legBot)}\" x2=\"{F(mid + legR * 1.2f)}\" y2=\"{F(legBot)}\" stroke=\"#666\" stroke-width=\"1.5\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderWaterColumn(float s, float mid)
    {
        var sb = new System.Text.StringBuilder();
        // The column is 12% of s wide and 60% tall, starting 30% down the cell, so its bottom
        // reaches 90% of s.
        var colW = s * 0.12f;
        var colH = s * 0.6f;
        var colX = mid - colW / 2;
        var colTop = s * 0.3f;

        sb.Append($"<rect x=\"{F(colX)}\" y=\"{F(colTop)}\" width=\"{F(colW)}\" height=\"{F(colH)}\" fill=\"#4a6a8a\" stroke=\"#aaa\" stroke-width=\"1.5\" rx=\"2\"/>");
        // The arm starts at the column's left edge and extends 30% of s to the right at the column
        // top, with a thickness of 70% of the column width.
        sb.Append($"<rect x=\"{F(mid - colW * 0.5f)}\" y=\"{F(colTop)}\" width=\"{F(s * 0.3f)}\" height=\"{F(colW * 0.7f)}\" fill=\"#5a7a9a\" stroke=\"#aaa\" stroke-width=\"1\"/>");
        // The spout disc is centred 22% of s right of centre at the arm's mid-height, with a
        // radius of half the column width.
        sb.Append($"<circle cx=\"{F(mid + s * 0.22f)}\" cy=\"{F(colTop + colW * 0.35f)}\" r=\"{F(colW * 0.5f)}\" fill=\"#3a5a7a\" stroke=\"#aaa\" stroke-width=\"1\"/>");

        // Base
        sb.Append($"<rect x=\"{F(colX - colW * 0.5f)}\" y=\"{F(colTop + colH)}\" width=\"{F(colW * 2)}\" height=\"{F(colW)}\" fill=\"#666\" stroke=\"#aaa\" stroke-width=\"1\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderCoalTipple(float s, float mid)
    {
        var sb = new System.Text.StringBuilder();

        // Structure
        sb.Append($"<rect x=\"{F(s * 0.2f)}\" y=\"{F(s * 0.15f)}\" width=\"{F(s * 0.6f)}\" height=\"{F(s * 0.35f)}\" fill=\"#4a3a2a\" stroke=\"#888\" stroke-width=\"1.5\"/>");
        // A trapezoid under the structure, 30% of s wide at its top and narrowing to 16% at 68%
        // down, forms the chute.
        sb.Append($"<polygon points=\"{F(s * 0.35f)},{F(s * 0.5f)} {F(s * 0.65f)},{F(s * 0.5f)} {F(s * 0.58f)},{F(s * 0.68f)} {F(s * 0.42f)},{F(s * 0.68f)}\" fill=\"#3a2a1a\" stroke=\"#888\" stroke-width=\"1\"/>");

        // Towers
        sb.Append($"<line x1=\"{F(s * 0.22f)}\" y1=\"{F(s * 0.5f)}\" x2=\"{F(s * 0.18f)}\" y2=\"{F(s * 0.85f)}\" stroke=\"#888\" stroke-width=\"1.5\"/>");
        // The two tower legs lean outward from the structure's base to 85% of the cell.
        sb.Append($"<line x1=\"{F(s * 0.78f)}\" y1=\"{F(s * 0.5f)}\" x2=\"{F(s * 0.82f)}\" y2=\"{F(s * 0.85f)}\" stroke=\"#888\" stroke-width=\"1.5\"/>");

        // Conveyor
        sb.Append($"<line x1=\"0\" y1=\"{F(s * 0.85f)}\" x2=\"{F(s * 0.2f)}\" y2=\"{F(s * 0.3f)}\" stroke=\"#888\" stroke-width=\"2\"/>");

        // Track
        sb.Append($"<line x1=\"0\" y1=\"{F(s * 0.88f)}\" x2=\"{F(s)}\" y2=\"{F(s * 0.88f)}\" stroke=\"#666\" stroke-width=\"1.5\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderDieselFuelRack(float s, float mid)
    {
        var sb = new System.Text.StringBuilder();

        // Tank
        sb.Append($"<rect x=\"{F(s * 0.1f)}\" y=\"{F(s * 0.3f)}\" width=\"{F(s * 0.8f)}\" height=\"{F(s * 0.35f)}\" fill=\"#3a4a2a\" stroke=\"#888\" stroke-width=\"1.5\" rx=\"8\"/>");

        // Pump
        sb.Append($"<rect x=\"{F(mid - s * 0.06f)}\" y=\"{F(s * 0.18f)}\" width=\"{F(s * 0.12f)}\" height=\"{F(s * 0.14f)}\" fill=\"#555\" stroke=\"#aaa\" stroke-width=\"1\"/>");

        // Hose
        sb.Append($"<line x1=\"{F(s * 0.75f)}\" y1=\"{F(s * 0.48f)}\" x2=\"{F(s * 0.92f)}\" y2=\"{F(s * 0.6f)}\" stroke=\"#aaa\" stroke-width=\"2\"/>");
        // The nozzle disc is centred on the hose's end point at 92% across and 60% down.
        sb.Append($"<circle cx=\"{F(s * 0.92f)}\" cy=\"{F(s * 0.6f)}\" r=\"{F(s * 0.05f)}\" fill=\"#cc8844\" stroke=\"#aaa\" stroke-width=\"1\"/>");

        // Concrete pad
        sb.Append($"<line x1=\"{F(s * 0.1f)}\" y1=\"{F(s * 0.78f)}\" x2=\"{F(s * 0.9f)}\" y2=\"{F(s * 0.78f)}\" stroke=\"#666\" stroke-width=\"1.5\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderSandHouse(float s, float mid)
    {
        var sb = new System.Text.StringBuilder();
        // The house body spans 18% to 82% across and 42% to 84% down the cell.
        var x = s * 0.18f;
        var y = s * 0.42f;
        var w = s * 0.64f;
        var h = s * 0.42f;

        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" fill=\"#8a7a5a\" stroke=\"#aaa\" stroke-width=\"1.5\"/>");
        // The roof overhangs the body by 4% of s on each side and peaks at the centre, 20% down
        // the cell.
        sb.Append($"<polygon points=\"{F(x - s * 0.04f)},{F(y)} {F(mid)},{F(s * 0.2f)} {F(x + w + s * 0.04f)},{F(y)}\" fill=\"#6a5a3a\" stroke=\"#aaa\" stroke-width=\"1\"/>");

        // Sand pile
        sb.Append($"<path d=\"M{F(x)},{F(y + h)} Q{F(mid)},{F(s * 0.96f)} {F(x + w)},{F(y + h)}\" fill=\"#ccaa66\" stroke=\"none\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderAshPit(float s, float mid)
    {
        var sb = new System.Text.StringBuilder();
        // The pit spans 15% to 85% across, and the track bar is 4 units tall centred on the pit's
        // top edge y.
        var x = s * 0.15f;
        var y = s * 0.45f;
        var w = s * 0.7f;
        var h = s * 0.38f;

        // Track
        sb.Append($"<rect x=\"0\" y=\"{F(y - 2)}\" width=\"{F(s)}\" height=\"{F(4)}\" fill=\"#555\"/>");

        // Pit opening
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" fill=\"#2a2a2a\" stroke=\"#777\" stroke-width=\"1.5\"/>");

        // Ash fill
        sb.Append($"<rect x=\"{F(x + 2)}\" y=\"{F(y + h * 0.6f)}\" width=\"{F(w - 4)}\" height=\"{F(h * 0.35f)}\" fill=\"#666\"/>");

        // Rim
        sb.Append($"<line x1=\"0\" y1=\"{F(y - 4)}\" x2=\"{F(s)}\" y2=\"{F(y - 4)}\" stroke=\"#c0c0c0\" stroke-width=\"2\"/>");

        return new MarkupString(sb.ToString());
    }

    private static MarkupString RenderInspectionPit(float s, float mid)
    {
        var sb = new System.Text.StringBuilder();
        // The pit spans 12% to 88% across and 40% to 84% down; track and rim follow the same
        // layout as the ash pit.
        var x = s * 0.12f;
        var y = s * 0.4f;
        var w = s * 0.76f;
        var h = s * 0.44f;

        // Track
        sb.Append($"<rect x=\"0\" y=\"{F(y - 2)}\" width=\"{F(s)}\" height=\"{F(4)}\" fill=\"#555\"/>");

        // Pit
        sb.Append($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" fill=\"#1e2a1e\" stroke=\"#77aa77\" stroke-width=\"1.5\"/>");

        // Ladder
        var ladderCount = 3;
        // Draws three rungs on the pit's left fifth, each a short horizontal line inset 2 units
        // from the pit edge.
        for (int i = 0; i < ladderCount; i++)
        {
            // Rungs fall at 25%, 50% and 75% of the pit height; at s = 40, h = 17.6 and y = 16,
            // giving 20.4, 24.8 and 29.2.
            var ly = y + h * (0.25f + i * 0.25f);
            sb.Append($"<line x1=\"{F(x + 2)}\" y1=\"{F(ly)}\" x2=\"{F(x + w * 0.2f)}\" y2=\"{F(ly)}\" stroke=\"#77aa77\" stroke-width=\"1\"/>");
        }

        // Rim
        sb.Append($"<line x1=\"0\" y1=\"{F(y - 4)}\" x2=\"{F(s)}\" y2=\"{F(y - 4)}\" stroke=\"#c0c0c0\" stroke-width=\"2\"/>");

        return new MarkupString(sb.ToString());
    }
}
