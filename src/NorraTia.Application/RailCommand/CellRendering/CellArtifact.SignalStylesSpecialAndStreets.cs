/*
 * Builds SVG markup fragments for grid cells: a set of signal styles drawn from the context's
 * signal aspect, a dispatcher for special codes, and a dispatcher for street codes with its
 * road-drawing helpers. Each renderer starts its own StringBuilder and appends shapes whose
 * coordinates are fractions of the cell size s and its centre mid. It then wraps the text in a
 * MarkupString, which Blazor writes out as raw markup. Signal renderers read a missing aspect as
 * Stop, and any aspect a colour switch does not list falls to its last, red or default, branch.
 * RenderSpecial and RenderStreet take CellSize from the context and pick a drawer by exact,
 * case-sensitive code match, with a dashed outline for unmatched codes.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.RailCommand.CellRendering;

public static partial class CellArtifact
{
    /// <summary>
    /// Draws a short post from 0.55s to 0.92s with a lamp box above it, so the box bottom overlaps
    /// the post top. With s = 40 the box spans y 11.2 to 23.2, the post starts at 22, and the lamp
    /// sits at cy 17.2 with r 3.2. Medium and Advisory are not listed and fall to the red branch.
    /// </summary>
    private static MarkupString RenderDwarf(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        // A null aspect becomes Stop, so an unset signal shows the red lamp.
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        string lit = aspect switch
        {
            SignalAspect.Clear or SignalAspect.Proceed => "#22cc22",
            SignalAspect.RestrictingAdvisory or SignalAspect.Caution => "#cccc44",
            _ => "#cc4444",
        };
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.55f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.92f)}"" stroke=""#666"" stroke-width=""2""/>");
        float boxW = s * 0.28f;
        float boxH = s * 0.3f;
        sb.Append($@"<rect x=""{F(mid - boxW / 2)}"" y=""{F(s * 0.28f)}"" width=""{F(boxW)}"" height=""{F(boxH)}"" fill=""#1a1a1a"" stroke=""#666"" stroke-width=""1"" rx=""3""/>");
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(s * 0.43f)}"" r=""{F(s * 0.08f)}"" fill=""{lit}""/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Ignores the aspect and always shows the same amber lamp. The post starts at mid and the lamp
    /// is centred 0.05s above mid, so with s = 40 the lamp is at cy 18 with r 4 and the post runs
    /// from 20 to 36.
    /// </summary>
    private static MarkupString RenderMarkerLight(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(mid)}"" x2=""{F(mid)}"" y2=""{F(s * 0.9f)}"" stroke=""#555"" stroke-width=""1.5""/>");
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(mid - s * 0.05f)}"" r=""{F(s * 0.1f)}"" fill=""#cc8800"" stroke=""#666"" stroke-width=""1""/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Fixed drawing that ignores the aspect. Two lines cross from (mid±0.35s, 0.2s) to (mid∓0.35s,
    /// 0.4s), with a bright red lamp on the left and a dark red lamp on the right beneath them.
    /// </summary>
    private static MarkupString RenderGradeCrossingSignal(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.15f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.92f)}"" stroke=""#666"" stroke-width=""2""/>");
        float xb = s * 0.35f;
        sb.Append($@"<line x1=""{F(mid - xb)}"" y1=""{F(s * 0.2f)}"" x2=""{F(mid + xb)}"" y2=""{F(s * 0.4f)}"" stroke=""#ddd"" stroke-width=""2""/>");
        sb.Append($@"<line x1=""{F(mid + xb)}"" y1=""{F(s * 0.2f)}"" x2=""{F(mid - xb)}"" y2=""{F(s * 0.4f)}"" stroke=""#ddd"" stroke-width=""2""/>");
        sb.Append($@"<circle cx=""{F(mid - s * 0.15f)}"" cy=""{F(s * 0.48f)}"" r=""{F(s * 0.07f)}"" fill=""#cc4444""/>");
        sb.Append($@"<circle cx=""{F(mid + s * 0.15f)}"" cy=""{F(s * 0.48f)}"" r=""{F(s * 0.07f)}"" fill=""#661111""/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// The box is 0.34s by 0.52s, centred on mid and lifted by 0.06s. With s = 40 it is 13.6 by
    /// 20.8 at (13.2, 7.2). The main lamp sits 35% down the box and the small lamp 70% down. Unlike
    /// most renderers in this file, Medium maps to yellow here.
    /// </summary>
    private static MarkupString RenderKsCombined(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.06f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.94f)}"" stroke=""#666"" stroke-width=""2""/>");
        float aspectBoxW = s * 0.34f;
        float aspectBoxH = s * 0.52f;
        float aspectX = mid - aspectBoxW / 2;
        float aspectY = mid - aspectBoxH / 2 - s * 0.06f;
        sb.Append($@"<rect x=""{F(aspectX)}"" y=""{F(aspectY)}"" width=""{F(aspectBoxW)}"" height=""{F(aspectBoxH)}"" fill=""#1a1a1a"" stroke=""#555"" stroke-width=""1"" rx=""2""/>");
        string mainColor = aspect switch { SignalAspect.Clear or SignalAspect.Proceed => "#22cc22", SignalAspect.RestrictingAdvisory or SignalAspect.Caution or SignalAspect.Medium => "#cccc44", _ => "#cc4444" };
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(aspectY + aspectBoxH * 0.35f)}"" r=""{F(s * 0.085f)}"" fill=""{mainColor}""/>");
        // Same test as "aspect is RestrictingAdvisory or Caution or Medium", so the lower lamp is
        // lit yellow exactly when the main lamp is yellow, and is drawn dark otherwise.
        if (aspect == SignalAspect.RestrictingAdvisory || aspect is SignalAspect.Caution or SignalAspect.Medium)
            sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(aspectY + aspectBoxH * 0.7f)}"" r=""{F(s * 0.055f)}"" fill=""#cccc44""/>");
        else
            sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(aspectY + aspectBoxH * 0.7f)}"" r=""{F(s * 0.055f)}"" fill=""#222""/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Lamps are lit independently. The top one is yellow for RestrictingAdvisory or Caution and
    /// the bottom one is green for Clear or Proceed, so Stop and every other aspect leave both
    /// dark. With s = 40, diamondSize is 8.8, diamondY is 17.6, and the lamps sit at 14.52 and
    /// 20.68.
    /// </summary>
    private static MarkupString RenderVrDistant(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.08f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.92f)}"" stroke=""#666"" stroke-width=""2""/>");
        float diamondSize = s * 0.22f;
        float diamondY = mid - s * 0.06f;
        // The square is 2·diamondSize wide and centred on (mid, diamondY). Rotating it 45° about
        // that same centre turns it into a diamond without moving it.
        sb.Append($@"<rect x=""{F(mid - diamondSize)}"" y=""{F(diamondY - diamondSize)}"" width=""{F(diamondSize * 2)}"" height=""{F(diamondSize * 2)}"" fill=""#1a1a1a"" stroke=""#666"" stroke-width=""1"" transform=""rotate(45 {F(mid)} {F(diamondY)})""/>");
        string topLight = aspect is SignalAspect.RestrictingAdvisory or SignalAspect.Caution ? "#cccc44" : "#333";
        string bottomLight = aspect is SignalAspect.Clear or SignalAspect.Proceed ? "#22cc22" : "#333";
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(diamondY - diamondSize * 0.35f)}"" r=""{F(s * 0.06f)}"" fill=""{topLight}""/>");
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(diamondY + diamondSize * 0.35f)}"" r=""{F(s * 0.06f)}"" fill=""{bottomLight}""/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Both white lamps share one colour and lie on a diagonal from (mid−0.06s, 0.28s) to
    /// (mid+0.06s, 0.4s). They are lit for Clear, Advisory or Proceed, and this is the only
    /// renderer in the file that lists Advisory.
    /// </summary>
    private static MarkupString RenderSh1(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.5f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.92f)}"" stroke=""#666"" stroke-width=""2""/>");
        float boxSize = s * 0.32f;
        sb.Append($@"<rect x=""{F(mid - boxSize / 2)}"" y=""{F(s * 0.18f)}"" width=""{F(boxSize)}"" height=""{F(boxSize)}"" fill=""#1a1a1a"" stroke=""#666"" stroke-width=""1"" rx=""2""/>");
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        string lit = aspect is SignalAspect.Clear or SignalAspect.Advisory or SignalAspect.Proceed ? "#fff" : "#333";
        sb.Append($@"<circle cx=""{F(mid - s * 0.06f)}"" cy=""{F(s * 0.28f)}"" r=""{F(s * 0.045f)}"" fill=""{lit}""/>");
        sb.Append($@"<circle cx=""{F(mid + s * 0.06f)}"" cy=""{F(s * 0.4f)}"" r=""{F(s * 0.045f)}"" fill=""{lit}""/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Does not read ctx. The caller's colour sets the triangle outline and the fixed "6" label.
    /// With s = 40, the apex is at y 11, the base at 29, the text baseline at 23.96 and the font
    /// size 8.
    /// </summary>
    private static MarkupString RenderSpeedIndicator(float s, float mid, CellRenderContext ctx, string color)
    {
        StringBuilder sb = new();
        float triW = s * 0.4f;
        float triH = s * 0.45f;
        float triY = mid - triH / 2;
        sb.Append($@"<polygon points=""{F(mid)},{F(triY)} {F(mid - triW / 2)},{F(triY + triH)} {F(mid + triW / 2)},{F(triY + triH)}"" fill=""#111"" stroke=""{color}"" stroke-width=""1.5""/>");
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(triY + triH * 0.72f)}"" text-anchor=""middle"" font-size=""{F(s * 0.2f)}"" fill=""{color}"" font-weight=""bold"">6</text>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Draws the three-aspect signal first, then appends the dots after it, so they paint on top in
    /// SVG order. The feather shows for Clear, RestrictingAdvisory or Proceed.
    /// </summary>
    private static MarkupString RenderBritishFeather(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        MarkupString signal = RenderSignal3Aspect(s, mid, ctx);
        sb.Append(signal.Value);
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        bool showTail = aspect is SignalAspect.Clear or SignalAspect.RestrictingAdvisory or SignalAspect.Proceed;
        if (showTail)
        {
            for (int i = 0; i < 5; i++)
            {
                float fx = mid + s * 0.18f + i * s * 0.04f;
                // Each dot moves 0.04s right and 0.035s up. With s = 40 the centres run from
                // (27.2, 5.6) to (33.6, 0), so the last dot is centred on the top edge for any s.
                float fy = s * 0.14f - i * s * 0.035f;
                sb.Append($@"<circle cx=""{F(fx)}"" cy=""{F(fy)}"" r=""{F(s * 0.025f)}"" fill=""#fff""/>");
            }
        }
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// The post sits 0.05s left of mid and the arm pivots there at 0.22s. A distant arm is yellow
    /// and gets an arrow tip; a home arm is red.
    /// </summary>
    private static MarkupString RenderSemaphore(float s, float mid, CellRenderContext ctx, bool isDistant)
    {
        StringBuilder sb = new();
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        bool isClear = aspect is SignalAspect.Clear or SignalAspect.Proceed;
        sb.Append($@"<line x1=""{F(mid - s * 0.05f)}"" y1=""{F(s * 0.06f)}"" x2=""{F(mid - s * 0.05f)}"" y2=""{F(s * 0.94f)}"" stroke=""#888"" stroke-width=""3""/>");
        float armY = s * 0.22f;
        float armLen = s * 0.35f;
        string armColor = isDistant ? "#cccc44" : "#cc4444";
        // For a clear aspect the arm end rises by 0.7 of its length, giving 0.22s − 0.245s =
        // −0.025s. With s = 40 that is −1, just above the cell's top edge.
        float armEnd = isClear ? armY - armLen * 0.7f : armY;
        // With s = 40 the arm ends at x 32, which is 18 plus an arm length of 14.
        float armX = mid - s * 0.05f + armLen;
        sb.Append($@"<line x1=""{F(mid - s * 0.05f)}"" y1=""{F(armY)}"" x2=""{F(armX)}"" y2=""{F(armEnd)}"" stroke=""{armColor}"" stroke-width=""{F(s * 0.06f)}"" stroke-linecap=""round""/>");
        // The white stripe is centred on the arm's midpoint but always drawn horizontal, even when
        // the arm is raised.
        float centX = (mid - s * 0.05f + armX) / 2;
        float centY = (armY + armEnd) / 2;
        sb.Append($@"<line x1=""{F(centX - s * 0.04f)}"" y1=""{F(centY)}"" x2=""{F(centX + s * 0.04f)}"" y2=""{F(centY)}"" stroke=""#fff"" stroke-width=""{F(s * 0.04f)}""/>");
        if (isDistant)
            sb.Append($@"<polygon points=""{F(armX)},{F(armEnd - s * 0.04f)} {F(armX + s * 0.06f)},{F(armEnd)} {F(armX)},{F(armEnd + s * 0.04f)}"" fill=""{armColor}""/>");
        // In this mapping only RestrictingAdvisory is yellow, so Caution falls to red.
        string lightColor = aspect switch { SignalAspect.Clear or SignalAspect.Proceed => "#22cc22", SignalAspect.RestrictingAdvisory => "#cccc44", _ => "#cc4444" };
        sb.Append($@"<circle cx=""{F(mid - s * 0.05f)}"" cy=""{F(armY)}"" r=""{F(s * 0.055f)}"" fill=""{lightColor}"" stroke=""#444"" stroke-width=""0.5""/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// The caller's defaultColor is used for Stop, a null aspect and every aspect not listed. The
    /// square is 0.38s wide, and it and its lamp share the centre (mid, mid−0.06s).
    /// </summary>
    private static MarkupString RenderFrenchSquare(float s, float mid, CellRenderContext ctx, string defaultColor)
    {
        StringBuilder sb = new();
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        string color = aspect switch { SignalAspect.Clear or SignalAspect.Proceed => "#22cc22", SignalAspect.RestrictingAdvisory or SignalAspect.Caution => "#cccc44", _ => defaultColor };
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.08f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.92f)}"" stroke=""#666"" stroke-width=""2""/>");
        float sqSize = s * 0.38f;
        sb.Append($@"<rect x=""{F(mid - sqSize / 2)}"" y=""{F(mid - sqSize / 2 - s * 0.06f)}"" width=""{F(sqSize)}"" height=""{F(sqSize)}"" fill=""#111"" stroke=""#666"" stroke-width=""1""/>");
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(mid - s * 0.06f)}"" r=""{F(s * 0.1f)}"" fill=""{color}""/>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Three lamps are stacked in a tall box and only one is lit: top for Clear or Proceed, middle
    /// for RestrictingAdvisory or Caution, bottom for everything else.
    /// </summary>
    private static MarkupString RenderJapaneseMain(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.06f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.94f)}"" stroke=""#666"" stroke-width=""2""/>");
        float boxW = s * 0.24f;
        float boxH = s * 0.6f;
        float boxX = mid - boxW / 2;
        float boxY = mid - boxH / 2 - s * 0.04f;
        sb.Append($@"<rect x=""{F(boxX)}"" y=""{F(boxY)}"" width=""{F(boxW)}"" height=""{F(boxH)}"" fill=""#111"" stroke=""#555"" stroke-width=""1"" rx=""2""/>");
        float dotR = s * 0.065f;
        // The array order must match the indices the switch below returns, since the lit lamp
        // takes colors[activeIndex].
        string[] colors = ["#22cc22", "#cccc44", "#cc4444"];
        int activeIndex = aspect switch { SignalAspect.Clear or SignalAspect.Proceed => 0, SignalAspect.RestrictingAdvisory or SignalAspect.Caution => 1, _ => 2 };
        for (int i = 0; i < 3; i++)
        {
            // boxH * (i + 1) is a float before the division by 4, so no integer truncation occurs.
            // With s = 40, boxY is 6.4 and boxH is 24, giving lamps at 12.4, 18.4 and 24.4.
            float dotY = boxY + boxH * (i + 1) / 4;
            string fill = i == activeIndex ? colors[i] : "#222";
            sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(dotY)}"" r=""{F(dotR)}"" fill=""{fill}"" stroke=""#444"" stroke-width=""0.5""/>");
        }
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Chooses one of three lamp layouts. Clear or Proceed shows a green bar 70% of the box height.
    /// RestrictingAdvisory or Caution shows a yellow lamp above a shorter green bar. Anything else
    /// shows two red lamps side by side.
    /// </summary>
    private static MarkupString RenderSwissMain(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.06f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.94f)}"" stroke=""#666"" stroke-width=""2""/>");
        float boxW = s * 0.36f;
        float boxH = s * 0.5f;
        float boxX = mid - boxW / 2;
        float boxY = mid - boxH / 2 - s * 0.08f;
        sb.Append($@"<rect x=""{F(boxX)}"" y=""{F(boxY)}"" width=""{F(boxW)}"" height=""{F(boxH)}"" fill=""#111"" stroke=""#555"" stroke-width=""1"" rx=""3""/>");
        if (aspect is SignalAspect.Clear or SignalAspect.Proceed)
            sb.Append($@"<rect x=""{F(mid - s * 0.03f)}"" y=""{F(boxY + boxH * 0.15f)}"" width=""{F(s * 0.06f)}"" height=""{F(boxH * 0.7f)}"" fill=""#22cc22"" rx=""2""/>");
        else if (aspect is SignalAspect.RestrictingAdvisory or SignalAspect.Caution)
        {
            sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(boxY + boxH * 0.3f)}"" r=""{F(s * 0.07f)}"" fill=""#cccc44""/>");
            sb.Append($@"<rect x=""{F(mid - s * 0.03f)}"" y=""{F(boxY + boxH * 0.5f)}"" width=""{F(s * 0.06f)}"" height=""{F(boxH * 0.35f)}"" fill=""#22cc22"" rx=""2""/>");
        }
        else
        {
            sb.Append($@"<circle cx=""{F(mid - s * 0.07f)}"" cy=""{F(boxY + boxH * 0.5f)}"" r=""{F(s * 0.065f)}"" fill=""#cc4444""/>");
            sb.Append($@"<circle cx=""{F(mid + s * 0.07f)}"" cy=""{F(boxY + boxH * 0.5f)}"" r=""{F(s * 0.065f)}"" fill=""#cc4444""/>");
        }
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// A single lamp inside a dark ring near the top of a post, coloured with the common
    /// green/yellow/red mapping.
    /// </summary>
    private static MarkupString RenderGenericSignal(float s, float mid, CellRenderContext ctx)
    {
        StringBuilder sb = new();
        SignalAspect aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        string color = aspect switch { SignalAspect.Clear or SignalAspect.Proceed => "#22cc22", SignalAspect.RestrictingAdvisory or SignalAspect.Caution => "#cccc44", _ => "#cc4444" };
        sb.Append($@"<line x1=""{F(mid)}"" y1=""{F(s * 0.15f)}"" x2=""{F(mid)}"" y2=""{F(s * 0.9f)}"" stroke=""#555"" stroke-width=""2""/>");
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(s * 0.25f)}"" r=""{F(s * 0.12f)}"" fill=""#111"" stroke=""#555"" stroke-width=""1""/>");
        sb.Append($@"<circle cx=""{F(mid)}"" cy=""{F(s * 0.25f)}"" r=""{F(s * 0.08f)}"" fill=""{color}""/>");
        return new MarkupString(sb.ToString());
    }
    /// <summary>
    /// The int cell size is turned into a float, and 2f keeps the half unit for odd sizes: s = 41
    /// gives mid 20.5.
    /// </summary>
    public static MarkupString RenderSpecial(string code, CellRenderContext ctx)
    {
        int s = ctx.CellSize;
        float mid = s / 2f;

        return code switch
        {
            "compound" => RenderCompound(s, mid),
            "special" => RenderSpecialMarker(s, mid),
            _ => RenderUnknown(s, mid)
        };
    }

    /// <summary>
    /// Draws three offset, overlapping rectangles with a "?" on top. The margin scales with s, but
    /// the per-layer offset is a fixed 3 units whatever the cell size.
    /// </summary>
    private static MarkupString RenderCompound(float s, float mid)
    {
        StringBuilder sb = new();

        float marginX = s * 0.08f;
        int layers = 3;
        float layerHeight = (s - marginX * 2) / (layers + 1);
        float offsetPerLayer = 3.0f;

        // Runs from i = 2 down to 0, so layer 0 is appended last and paints in front.
        for (int i = layers - 1; i >= 0; i--)
        {
            float ox = i * offsetPerLayer;
            float oy = i * offsetPerLayer;

            float rectX = marginX + ox;
            // With s = 40, the margin is 3.2, layerHeight is (40 − 6.4) / 4 = 8.4 and rectH is
            // 10.08. Layer 2 sits at (9.2, 9.2) with width 27.6, and layer 0 at (3.2, 13.28) with
            // width 33.6.
            float rectY = marginX + oy + (layers - 1 - i) * (layerHeight * 0.6f);
            float rectW = s - marginX * 2 - ox;
            float rectH = layerHeight * 1.2f;

            // Layer 2 gets opacity 1.0, layer 1 gets 0.75 and layer 0, the front one, gets 0.5.
            float opacity = 0.5f + i * 0.25f;

            // The invariant culture keeps the decimal point a dot inside rgba() under any current
            // culture. The "0.##" format writes 1.0 as "1" and 0.5 as "0.5".
            sb.Append($@"<rect x=""{F(rectX)}"" y=""{F(rectY)}"" width=""{F(rectW)}"" height=""{F(rectH)}"" fill=""rgba(80,80,120,{opacity.ToString("0.##", CultureInfo.InvariantCulture)})"" stroke=""#99aacc"" stroke-width=""1"" rx=""2""/>");
        }

        // The +4 baseline shift is a fixed number of units and does not scale with s.
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + 4)}"" text-anchor=""middle"" fill=""#aabbdd"" font-size=""{F(s * 0.28f)}"" font-weight=""bold"">?</text>");

        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Outlines the whole cell with a dash and gap scaled to 0.12s and 0.06s, then adds a "?".
    /// </summary>
    private static MarkupString RenderSpecialMarker(float s, float mid)
    {
        StringBuilder sb = new();

        sb.Append($@"<rect width=""{F(s)}"" height=""{F(s)}"" fill=""none"" stroke=""#8888cc"" stroke-width=""1.5"" stroke-dasharray=""{F(s * 0.12f)},{F(s * 0.06f)}"" rx=""3""/>");
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + 4)}"" text-anchor=""middle"" fill=""#8888cc"" font-size=""{F(s * 0.3f)}"" font-weight=""bold"">?</text>");

        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// The dash pattern here is a fixed 3,3 and does not scale with s.
    /// </summary>
    private static MarkupString RenderUnknown(float s, float mid)
    {
        StringBuilder sb = new();

        sb.Append($@"<rect width=""{F(s)}"" height=""{F(s)}"" fill=""none"" stroke=""#555"" stroke-width=""1"" stroke-dasharray=""3,3""/>");
        sb.Append($@"<text x=""{F(mid)}"" y=""{F(mid + 4)}"" text-anchor=""middle"" fill=""#555"" font-size=""{F(s * 0.28f)}"">?</text>");

        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Uses the same size and centre setup as RenderSpecial. The fallback interpolates the int s
    /// directly rather than through F, and gives a dashed outline with no stroke-width.
    /// </summary>
    public static MarkupString RenderStreet(string code, CellRenderContext ctx)
    {
        int s = ctx.CellSize;
        float mid = s / 2f;

        return code switch
        {
            "street-straight" => RenderStreetStraight(s, mid),
            "street-curve" => RenderStreetCurve(s, mid),
            "street-left" => RenderStreetLeft(s, mid),
            "street-right" => RenderStreetRight(s, mid),
            "street-y" => RenderStreetY(s, mid),
            "street-triple" => RenderStreetTriple(s, mid),
            "street-switch" => RenderStreetSwitch(s, mid),
            "street-junction" => RenderStreetJunction(s, mid),
            "street-junction-double" => RenderStreetJunctionDouble(s, mid),
            "street-junction-left" => RenderStreetJunctionLeft(s, mid),
            "street-junction-right" => RenderStreetJunctionRight(s, mid),
            "street-junction-single" => RenderStreetJunctionSingle(s, mid),
            "street-junction-t" => RenderStreetJunctionT(s, mid),
            "street-pair-2" => RenderStreetPair2(s, mid),
            "street-bridge-railroad" => RenderStreetBridgeRailroad(s, mid),
            "street-bridge-vertical" => RenderStreetBridgeVertical(s, mid),
            "street-railroad-crossing" => RenderStreetRailroadCrossing(s, mid),
            _ => new MarkupString($@"<rect width=""{s}"" height=""{s}"" fill=""none"" stroke=""#555"" stroke-dasharray=""3,3""/>")
        };
    }

    /// <summary>
    /// Appends to the caller's builder, so the caller controls paint order and anything appended
    /// later covers the road. The band is 0.44s tall, centred on mid and full width. With s = 40 it
    /// sits at y 11.2 with height 17.6, and the centre line uses a dash of 4.8 and a gap of 3.2.
    /// </summary>
    private static void AppendRoadFillH(StringBuilder sb, float s, float mid)
    {
        float roadH = s * 0.44f;
        sb.Append($@"<rect x=""0"" y=""{F(mid - roadH / 2)}"" width=""{F(s)}"" height=""{F(roadH)}"" fill=""#3a3a3a"" stroke=""#666"" stroke-width=""1""/>");
        sb.Append($@"<line x1=""0"" y1=""{F(mid)}"" x2=""{F(s)}"" y2=""{F(mid)}"" stroke=""#cccc44"" stroke-width=""1.2"" stroke-dasharray=""{F(s * 0.12f)},{F(s * 0.08f)}""/>");
    }

    /// <summary>
    /// Vertical counterpart of AppendRoadFillH, using the same band width, colours and dash scaling
    /// with the axes swapped.
    /// </summary>
    private static void AppendRoadFillV(StringBuilder sb, float s, float mid)
    {
        float roadW = s * 0.44f;
        sb.Append($@"<rect x=""{F(mid - roadW / 2)}"" y=""0"" width=""{F(roadW)}"" height=""{F(s)}"" fill=""#3a3a3a"" stroke=""#666"" stroke-width=""1""/>");
        sb.Append($@"<line x1=""{F(mid)}"" y1=""0"" x2=""{F(mid)}"" y2=""{F(s)}"" stroke=""#cccc44"" stroke-width=""1.2"" stroke-dasharray=""{F(s * 0.12f)},{F(s * 0.08f)}""/>");
    }

    /// <summary>
    /// Uses the same fill and edge as the road bands but takes an explicit rectangle and draws no
    /// centre line.
    /// </summary>
    private static void AppendRoadBox(StringBuilder sb, float x, float y, float w, float h)
    {
        sb.Append($@"<rect x=""{F(x)}"" y=""{F(y)}"" width=""{F(w)}"" height=""{F(h)}"" fill=""#3a3a3a"" stroke=""#666"" stroke-width=""1""/>");
    }

    /// <summary>
    /// Draws only the horizontal band, so a straight street always runs left to right across the
    /// cell.
    /// </summary>
    private static MarkupString RenderStreetStraight(float s, float mid)
    {
        StringBuilder sb = new();
        AppendRoadFillH(sb, s, mid);
        return new MarkupString(sb.ToString());
    }
}
