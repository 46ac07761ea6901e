/*
 * Turns a cell size and, for signals, the context's current signal aspect into SVG markup
 * fragments wrapped as MarkupString for the canvas. RenderSignal is the public entry point: it
 * reads CellSize from the context, halves it to get the centre, and picks a renderer by artifact
 * code, with many codes sharing one drawing. Each renderer builds its own StringBuilder, lays
 * shapes out as fractions of the cell size so the drawing scales with the cell, and passes
 * computed coordinates through F before writing them. Where a method here reads the aspect, a null
 * one is treated as Stop, and no renderer keeps state between calls.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.RailCommand.CellRendering;

/// <summary>
/// SVG renderers for cell artifacts.
/// Each method produces a markup string for the canvas SVG.
/// </summary>
public static partial class CellArtifact
{
    // ============================================================
    // INFRASTRUCTURE
    // ============================================================

    private static MarkupString RenderFence(float s, float mid)
    {
        // Draws a fence centred on mid: two rails at mid ± 0.06s spanning 5% to 95% of the width,
        // then five posts reaching mid ± 0.15s, so the posts stick out past both rails.
        var b = new StringBuilder();
        var y = mid;
        // Two horizontal rails
        b.Append($"<line x1=\"{F(s*0.05f)}\" y1=\"{F(y-s*0.06f)}\" x2=\"{F(s*0.95f)}\" y2=\"{F(y-s*0.06f)}\" stroke=\"#8a7a5a\" stroke-width=\"1.5\"/>");
        b.Append($"<line x1=\"{F(s*0.05f)}\" y1=\"{F(y+s*0.06f)}\" x2=\"{F(s*0.95f)}\" y2=\"{F(y+s*0.06f)}\" stroke=\"#8a7a5a\" stroke-width=\"1.5\"/>");
        // Vertical posts
        var n = 5;
        // Posts split the width into n+1 equal gaps and sit on the n inner boundaries, so none
        // touches the cell edge; with s = 60, gap is 10 and posts stand at x = 10, 20, 30, 40, 50.
        var gap = s/(n+1);
        for (var i=1;i<=n;i++)
        {
            var px = gap*i;
            b.Append($"<line x1=\"{F(px)}\" y1=\"{F(y-s*0.15f)}\" x2=\"{F(px)}\" y2=\"{F(y+s*0.15f)}\" stroke=\"#8a7a5a\" stroke-width=\"2\"/>");
        }
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderRoadSegment(float s, float mid)
    {
        var b = new StringBuilder();
        // Tarmac strip
        var roadW = s*0.38f;
        // The tarmac band is 38% of the cell high and centred on mid; with s = 100 and mid = 50,
        // roadW is 38 and the strip runs from y = 31 to 69 across the full width.
        var y0 = mid - roadW/2;
        b.Append($"<rect x=\"0\" y=\"{F(y0)}\" width=\"{F(s)}\" height=\"{F(roadW)}\" fill=\"#4a4a4a\" stroke=\"#666\" stroke-width=\"1\"/>");
        // Edge lines
        b.Append($"<line x1=\"0\" y1=\"{F(mid-roadW/2+2)}\" x2=\"{F(s)}\" y2=\"{F(mid-roadW/2+2)}\" stroke=\"#fff\" stroke-width=\"1\" opacity=\"0.5\"/>");
        // Like the upper edge line, this one is inset by a fixed 2 units rather than a fraction of
        // s, so at s = 100 the edge lines sit at y = 33 and 67; the dashed centreline that follows
        // uses a dash of 0.12s and a gap of 0.08s.
        b.Append($"<line x1=\"0\" y1=\"{F(mid+roadW/2-2)}\" x2=\"{F(s)}\" y2=\"{F(mid+roadW/2-2)}\" stroke=\"#fff\" stroke-width=\"1\" opacity=\"0.5\"/>");
        // Dashed centreline
        b.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#ffff88\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.12f)},{F(s*0.08f)}\"/>");
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderRiver(float s, float mid)
    {
        var b = new StringBuilder();
        // amp is a fifth of the cell size; the band's edges sit at mid ± amp and bend through
        // quadratic curves whose control points reach out to 1.5·amp and in to 0.5·amp. With s =
        // 100 and mid = 50, amp is 20, the top edge runs at y = 30 with control points at 20 and
        // 40, and the closed path returns along y = 70. A thinner unfilled stream then wanders
        // around mid from 10% to 90% of the width.
        var amp = s*0.4f/2;
        // Wavy band
        b.Append($"<path d=\"M0,{F(mid-amp)} Q{F(s*0.25f)},{F(mid-amp*1.5f)} {F(s*0.5f)},{F(mid-amp)} Q{F(s*0.75f)},{F(mid-amp*0.5f)} {F(s)},{F(mid-amp)} L{F(s)},{F(mid+amp)} Q{F(s*0.75f)},{F(mid+amp*0.5f)} {F(s*0.5f)},{F(mid+amp)} Q{F(s*0.25f)},{F(mid+amp*1.5f)} 0,{F(mid+amp)} Z\" fill=\"#2a5a8a\" stroke=\"#4a7aaa\" stroke-width=\"1\"/>");
        // Centre stream
        b.Append($"<path d=\"M{F(s*0.1f)},{F(mid)} Q{F(s*0.35f)},{F(mid-amp*0.4f)} {F(s*0.6f)},{F(mid)} Q{F(s*0.8f)},{F(mid+amp*0.3f)} {F(s*0.9f)},{F(mid)}\" stroke=\"rgba(100,180,255,0.4)\" stroke-width=\"1.5\" fill=\"none\"/>");
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderHill(float s, float mid)
    {
        // The mound starts and ends at 85% of the cell height on the left and right edges and
        // peaks at (mid, 0.18s); mid is used as the horizontal centre here, so the peak is centred
        // when mid is half of s. One semi-transparent arc from 30% to 60% of the width then
        // suggests a contour.
        var b = new StringBuilder();
        // Hill mound
        b.Append($"<path d=\"M0,{F(s*0.85f)} Q{F(s*0.25f)},{F(s*0.2f)} {F(mid)},{F(s*0.18f)} Q{F(s*0.75f)},{F(s*0.2f)} {F(s)},{F(s*0.85f)} Z\" fill=\"#3a5a3a\" stroke=\"#2a4a2a\" stroke-width=\"1.5\"/>");
        // Contour lines
        b.Append($"<path d=\"M{F(s*0.3f)},{F(s*0.5f)} Q{F(mid)},{F(s*0.22f)} {F(s*0.6f)},{F(s*0.45f)}\" stroke=\"rgba(100,180,100,0.35)\" stroke-width=\"2\" fill=\"none\"/>");
        return new MarkupString(b.ToString());
    }

    // ============================================================
    // SIGNALS — universal pole + signal head
    // ============================================================

    public static MarkupString RenderSignal(string code, CellRenderContext ctx)
    {
        // One size serves as both width and height in every renderer, so the cell is drawn as a
        // square and mid is the centre on both axes.
        var s = ctx.CellSize;
        var mid = s/2f;
        // Codes are matched exactly and case-sensitively; several codes reuse the 2-, 3- and
        // 4-aspect heads or the dwarf drawing, the two speed-indicator codes differ only in the
        // colour passed in, and any code not listed goes to RenderGenericSignal.
        return code switch
        {
            "signal-2-aspect" => RenderSignal2Aspect(s, mid, ctx),
            "signal-3-aspect" => RenderSignal3Aspect(s, mid, ctx),
            "signal-4-aspect" => RenderSignal4Aspect(s, mid, ctx),
            "signal-mast-2-head" => RenderSignal2Aspect(s, mid, ctx),
            "signal-mast-3-head" => RenderSignal3Aspect(s, mid, ctx),
            "signal-searchlight" => RenderSearchlight(s, mid, ctx),
            "signal-position-light" => RenderPositionLight(s, mid, ctx),
            "signal-dwarf" => RenderDwarf(s, mid, ctx),
            "signal-marker-light" => RenderMarkerLight(s, mid, ctx),
            "signal-grade-crossing" => RenderGradeCrossingSignal(s, mid, ctx),
            "signal-hp0-hp1" => RenderSignalHp01(s, mid, ctx),
            "signal-hp0-hp1-hp2" => RenderSignalHp012(s, mid, ctx),
            "signal-ks-combined" => RenderKsCombined(s, mid, ctx),
            "signal-vr-distant" => RenderVrDistant(s, mid, ctx),
            "signal-sh1" => RenderSh1(s, mid, ctx),
            "signal-zs3" => RenderSpeedIndicator(s, mid, ctx, "#fff"),
            "signal-zs3v" => RenderSpeedIndicator(s, mid, ctx, "#cccc44"),
            "signal-german-dwarf" => RenderDwarf(s, mid, ctx),
            "signal-british-2-aspect" => RenderSignal2Aspect(s, mid, ctx),
            "signal-british-3-aspect" => RenderSignal3Aspect(s, mid, ctx),
            "signal-british-4-aspect" => RenderSignal4Aspect(s, mid, ctx),
            "signal-british-feather" => RenderBritishFeather(s, mid, ctx),
            "signal-british-shunt" => RenderDwarf(s, mid, ctx),
            "signal-semaphore-home" => RenderSemaphore(s, mid, ctx, false),
            "signal-semaphore-distant" => RenderSemaphore(s, mid, ctx, true),
            "signal-cror-mast" => RenderSignal3Aspect(s, mid, ctx),
            "signal-french-carre" => RenderFrenchSquare(s, mid, ctx, "#cc4444"),
            "signal-french-semaphore" => RenderFrenchSquare(s, mid, ctx, "#cc4444"),
            "signal-french-avertissement" => RenderFrenchSquare(s, mid, ctx, "#cccc44"),
            "signal-french-voie-libre" => RenderFrenchSquare(s, mid, ctx, "#22cc22"),
            "signal-french-ralentissement" => RenderFrenchSquare(s, mid, ctx, "#cccc44"),
            "signal-french-manoeuvre" => RenderDwarf(s, mid, ctx),
            "signal-dutch-main" => RenderSignal3Aspect(s, mid, ctx),
            "signal-dutch-distant" => RenderSignal2Aspect(s, mid, ctx),
            "signal-dutch-dwarf" => RenderDwarf(s, mid, ctx),
            "signal-italian-main" => RenderSignal3Aspect(s, mid, ctx),
            "signal-italian-distant" => RenderSignal2Aspect(s, mid, ctx),
            "signal-italian-shunting" => RenderDwarf(s, mid, ctx),
            "signal-japanese-main" => RenderJapaneseMain(s, mid, ctx),
            "signal-japanese-distant" => RenderSignal2Aspect(s, mid, ctx),
            "signal-japanese-shunting" => RenderDwarf(s, mid, ctx),
            "signal-swiss-main" => RenderSwissMain(s, mid, ctx),
            "signal-swiss-distant" => RenderSignal2Aspect(s, mid, ctx),
            "signal-swiss-dwarf" => RenderDwarf(s, mid, ctx),
            "track-signal" => RenderTrackSignal(s, mid, ctx),
            _ => RenderGenericSignal(s, mid, ctx)
        };
    }

    /// <summary>
    /// Returns the fill for one lamp of a vertical colour-light head, where index 0 is the top
    /// lamp. At most one lamp is lit per aspect: Stop and Warning light index 0 red, the two
    /// proceed aspects light the last index green, and the caution group lights index
    /// totalAspects/2 yellow. Any other aspect leaves every lamp dark (#333).
    /// </summary>
    private static string AspectCircleColor(int aspectIndex, int totalAspects, SignalAspect? aspect)
    {
        // The caution index uses integer division: 2 lamps gives 1, 3 gives 1, 4 gives 2; on a
        // 2-lamp head this is the same bottom lamp that shows green for Proceed, only yellow.
        return (aspect ?? SignalAspect.Stop) switch
        {
            SignalAspect.Stop => aspectIndex == 0 ? "#cc4444" : "#333",
            SignalAspect.Proceed or SignalAspect.ProceedAboveSpeed => aspectIndex == totalAspects-1 ? "#22cc22" : "#333",
            SignalAspect.Caution or SignalAspect.PreliminaryCaution or SignalAspect.SlowDown or SignalAspect.ShortApproach => aspectIndex == totalAspects/2 ? "#cccc44" : "#333",
            SignalAspect.Warning => aspectIndex == 0 ? "#cc4444" : "#333",
            _ => "#333"
        };
    }

    private static MarkupString RenderSignal2Aspect(float s, float mid, CellRenderContext ctx)
    {
        var b = new StringBuilder();
        // The pole sits 10% of the cell left of centre and the head hangs to its right, starting
        // 0.04s past the pole and vertically centred on mid.
        var poleX = mid - s*0.10f;
        var poleTop = s*0.08f; var poleBot = s*0.92f;
        b.Append($"<line x1=\"{F(poleX)}\" y1=\"{F(poleTop)}\" x2=\"{F(poleX)}\" y2=\"{F(poleBot)}\" stroke=\"#666\" stroke-width=\"2\"/>");
        var headW = s*0.32f; var headH = s*0.48f;
        var headX = poleX + s*0.04f;
        var headY = mid - headH*0.5f;
        b.Append($"<rect x=\"{F(headX)}\" y=\"{F(headY)}\" width=\"{F(headW)}\" height=\"{F(headH)}\" fill=\"#1a1a1a\" stroke=\"#666\" stroke-width=\"1\" rx=\"4\"/>");
        var lampR = s*0.085f;
        var lampCx = headX+headW*0.5f;
        // Lamps are spaced at headH/(lamps+1) so they divide the head evenly with a margin above
        // and below; with s = 100, headH is 48, headY is 26 and the two lamps sit at y = 42 and
        // 58.
        var gap = headH/3f;
        for (int i=0;i<2;i++)
        {
            var cy = headY + gap*(i+1);
            // Lamp index grows downward, which is what lets AspectCircleColor put red at the top
            // and green at the bottom.
            var color = AspectCircleColor(i, 2, ctx.SignalAspect);
            b.Append($"<circle cx=\"{F(lampCx)}\" cy=\"{F(cy)}\" r=\"{F(lampR)}\" fill=\"{color}\" stroke=\"#444\" stroke-width=\"0.5\"/>");
        }
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderSignal3Aspect(float s, float mid, CellRenderContext ctx)
    {
        var b = new StringBuilder();
        var poleX = mid - s*0.10f;
        // Same layout as the 2-aspect head, with a longer pole (6% to 94%) and a taller head
        // holding three slightly smaller lamps.
        b.Append($"<line x1=\"{F(poleX)}\" y1=\"{F(s*0.06f)}\" x2=\"{F(poleX)}\" y2=\"{F(s*0.94f)}\" stroke=\"#666\" stroke-width=\"2\"/>");
        var headW = s*0.32f; var headH = s*0.62f;
        var headX = poleX + s*0.04f;
        var headY = mid - headH*0.5f;
        b.Append($"<rect x=\"{F(headX)}\" y=\"{F(headY)}\" width=\"{F(headW)}\" height=\"{F(headH)}\" fill=\"#1a1a1a\" stroke=\"#666\" stroke-width=\"1\" rx=\"4\"/>");
        var lampR = s*0.078f;
        var lampCx = headX+headW*0.5f;
        // With s = 100: headH 62, headY 19, gap 15.5, lamps at y = 34.5, 50 and 65.5; caution
        // lights the middle one because 3/2 is 1.
        var gap = headH/4f;
        for (int i=0;i<3;i++)
        {
            var cy = headY + gap*(i+1);
            var color = AspectCircleColor(i, 3, ctx.SignalAspect);
            b.Append($"<circle cx=\"{F(lampCx)}\" cy=\"{F(cy)}\" r=\"{F(lampR)}\" fill=\"{color}\" stroke=\"#444\" stroke-width=\"0.5\"/>");
        }
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderSignal4Aspect(float s, float mid, CellRenderContext ctx)
    {
        var b = new StringBuilder();
        var poleX = mid - s*0.10f;
        // The tallest variant: the pole runs from 4% to 96% of the cell and the head covers 76% of
        // its height.
        b.Append($"<line x1=\"{F(poleX)}\" y1=\"{F(s*0.04f)}\" x2=\"{F(poleX)}\" y2=\"{F(s*0.96f)}\" stroke=\"#666\" stroke-width=\"2\"/>");
        var headW = s*0.32f; var headH = s*0.76f;
        var headX = poleX + s*0.04f;
        var headY = mid - headH*0.5f;
        b.Append($"<rect x=\"{F(headX)}\" y=\"{F(headY)}\" width=\"{F(headW)}\" height=\"{F(headH)}\" fill=\"#1a1a1a\" stroke=\"#666\" stroke-width=\"1\" rx=\"4\"/>");
        var lampR = s*0.07f;
        var lampCx = headX+headW*0.5f;
        // With s = 100: headH 76, headY 12, gap 15.2, lamps at 27.2, 42.4, 57.6 and 72.8; caution
        // lights index 2, the third lamp from the top, since 4/2 is 2.
        var gap = headH/5f;
        for (int i=0;i<4;i++)
        {
            var cy = headY + gap*(i+1);
            var color = AspectCircleColor(i, 4, ctx.SignalAspect);
            b.Append($"<circle cx=\"{F(lampCx)}\" cy=\"{F(cy)}\" r=\"{F(lampR)}\" fill=\"{color}\" stroke=\"#444\" stroke-width=\"0.5\"/>");
        }
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderSignalHp01(float s, float mid, CellRenderContext ctx)
    {
        var b = new StringBuilder();
        var aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        // Only the two proceed aspects give the clear picture; every other aspect, including
        // caution and the null default, draws the stop picture.
        var bothOn = aspect == SignalAspect.Proceed || aspect == SignalAspect.ProceedAboveSpeed;
        var poleX = mid;
        b.Append($"<line x1=\"{F(poleX)}\" y1=\"{F(s*0.08f)}\" x2=\"{F(poleX)}\" y2=\"{F(s*0.92f)}\" stroke=\"#666\" stroke-width=\"2\"/>");
        var headW = s*0.55f; var headH = s*0.38f;
        // Unlike the colour-light heads, this head is wide and short and centred on the pole
        // rather than beside it.
        var headX = poleX - headW*0.5f;
        var headY = mid - headH*0.5f;
        b.Append($"<rect x=\"{F(headX)}\" y=\"{F(headY)}\" width=\"{F(headW)}\" height=\"{F(headH)}\" fill=\"#1a1a1a\" stroke=\"#666\" stroke-width=\"1\" rx=\"3\"/>");
        if (bothOn)
        {
            // Proceed is one green bar rising from lower left to upper right, capped by a green
            // dot at its upper end.
            b.Append($"<line x1=\"{F(headX+headW*0.15f)}\" y1=\"{F(headY+headH*0.7f)}\" x2=\"{F(headX+headW*0.85f)}\" y2=\"{F(headY+headH*0.3f)}\" stroke=\"#22cc22\" stroke-width=\"{F(s*0.06f)}\" stroke-linecap=\"round\"/>");
            b.Append($"<circle cx=\"{F(headX+headW*0.85f)}\" cy=\"{F(headY+headH*0.3f)}\" r=\"{F(s*0.055f)}\" fill=\"#22cc22\"/>");
        }
        else
        {
            // Stop is two parallel red horizontal bars at 35% and 65% of the head height, each
            // with a red dot at its right end.
            b.Append($"<line x1=\"{F(headX+headW*0.10f)}\" y1=\"{F(headY+headH*0.35f)}\" x2=\"{F(headX+headW*0.90f)}\" y2=\"{F(headY+headH*0.35f)}\" stroke=\"#cc4444\" stroke-width=\"{F(s*0.055f)}\" stroke-linecap=\"round\"/>");
            b.Append($"<line x1=\"{F(headX+headW*0.10f)}\" y1=\"{F(headY+headH*0.65f)}\" x2=\"{F(headX+headW*0.90f)}\" y2=\"{F(headY+headH*0.65f)}\" stroke=\"#cc4444\" stroke-width=\"{F(s*0.055f)}\" stroke-linecap=\"round\"/>");
            b.Append($"<circle cx=\"{F(headX+headW*0.90f)}\" cy=\"{F(headY+headH*0.35f)}\" r=\"{F(s*0.05f)}\" fill=\"#cc4444\"/>");
            b.Append($"<circle cx=\"{F(headX+headW*0.90f)}\" cy=\"{F(headY+headH*0.65f)}\" r=\"{F(s*0.05f)}\" fill=\"#cc4444\"/>");
        }
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderSignalHp012(float s, float mid, CellRenderContext ctx)
    {
        var b = new StringBuilder();
        var aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        var hp1 = aspect == SignalAspect.Proceed || aspect == SignalAspect.ProceedAboveSpeed;
        // hp1 and hp2 cover disjoint aspect groups, so the order of the checks below does not
        // change the result; Stop, Warning, null and any other aspect fall to the red picture.
        var hp2 = aspect == SignalAspect.Caution || aspect==SignalAspect.PreliminaryCaution || aspect==SignalAspect.SlowDown || aspect==SignalAspect.ShortApproach;
        var poleX = mid;
        b.Append($"<line x1=\"{F(poleX)}\" y1=\"{F(s*0.06f)}\" x2=\"{F(poleX)}\" y2=\"{F(s*0.94f)}\" stroke=\"#666\" stroke-width=\"2\"/>");
        var headW = s*0.55f; var headH = s*0.46f;
        var headX = poleX - headW*0.5f;
        var headY = mid - headH*0.5f;
        b.Append($"<rect x=\"{F(headX)}\" y=\"{F(headY)}\" width=\"{F(headW)}\" height=\"{F(headH)}\" fill=\"#1a1a1a\" stroke=\"#666\" stroke-width=\"1\" rx=\"3\"/>");
        if (hp1)
        {
            b.Append($"<line x1=\"{F(headX+headW*0.15f)}\" y1=\"{F(headY+headH*0.75f)}\" x2=\"{F(headX+headW*0.85f)}\" y2=\"{F(headY+headH*0.25f)}\" stroke=\"#22cc22\" stroke-width=\"{F(s*0.055f)}\" stroke-linecap=\"round\"/>");
            b.Append($"<circle cx=\"{F(headX+headW*0.85f)}\" cy=\"{F(headY+headH*0.25f)}\" r=\"{F(s*0.05f)}\" fill=\"#22cc22\"/>");
        }
        else if (hp2)
        {
            // The caution picture ends the green bar lower (35% of head height instead of 25%) and
            // adds two yellow dots, one at the upper right and one left of centre lower down.
            b.Append($"<line x1=\"{F(headX+headW*0.15f)}\" y1=\"{F(headY+headH*0.75f)}\" x2=\"{F(headX+headW*0.85f)}\" y2=\"{F(headY+headH*0.35f)}\" stroke=\"#22cc22\" stroke-width=\"{F(s*0.055f)}\" stroke-linecap=\"round\"/>");
            b.Append($"<circle cx=\"{F(headX+headW*0.85f)}\" cy=\"{F(headY+headH*0.25f)}\" r=\"{F(s*0.05f)}\" fill=\"#cccc44\"/>");
            b.Append($"<circle cx=\"{F(headX+headW*0.35f)}\" cy=\"{F(headY+headH*0.6f)}\" r=\"{F(s*0.05f)}\" fill=\"#cccc44\"/>");
        }
        else
        {
            // Stop repeats the Hp01 two-bar picture with bars at 32% and 62% and slightly thinner
            // strokes and dots to suit the taller head.
            b.Append($"<line x1=\"{F(headX+headW*0.10f)}\" y1=\"{F(headY+headH*0.32f)}\" x2=\"{F(headX+headW*0.90f)}\" y2=\"{F(headY+headH*0.32f)}\" stroke=\"#cc4444\" stroke-width=\"{F(s*0.05f)}\" stroke-linecap=\"round\"/>");
            b.Append($"<line x1=\"{F(headX+headW*0.10f)}\" y1=\"{F(headY+headH*0.62f)}\" x2=\"{F(headX+headW*0.90f)}\" y2=\"{F(headY+headH*0.62f)}\" stroke=\"#cc4444\" stroke-width=\"{F(s*0.05f)}\" stroke-linecap=\"round\"/>");
            b.Append($"<circle cx=\"{F(headX+headW*0.90f)}\" cy=\"{F(headY+headH*0.32f)}\" r=\"{F(s*0.048f)}\" fill=\"#cc4444\"/>");
            b.Append($"<circle cx=\"{F(headX+headW*0.90f)}\" cy=\"{F(headY+headH*0.62f)}\" r=\"{F(s*0.048f)}\" fill=\"#cc4444\"/>");
        }
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderTrackSignal(float s, float mid, CellRenderContext ctx)
    {
        var b = new StringBuilder();
        var aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        // Three colours only: the proceed pair is green, the caution group yellow, and Stop,
        // Warning and anything else red.
        var color = aspect switch
        {
            SignalAspect.Proceed or SignalAspect.ProceedAboveSpeed => "#22cc22",
            SignalAspect.Caution or SignalAspect.PreliminaryCaution or SignalAspect.SlowDown or SignalAspect.ShortApproach => "#cccc44",
            _ => "#cc4444"
        };
        b.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#c0c0c0\" stroke-width=\"3\"/>");
        b.Append($"<line x1=\"0\" y1=\"{F(mid-s*0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid-s*0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        b.Append($"<line x1=\"0\" y1=\"{F(mid+s*0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid+s*0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        // The post rises from the track centre to y = 0.18s, where the head circle is centred, so
        // the head sits near the top of the cell; mid serves both as the post's x and as the
        // track's y.
        b.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid)}\" x2=\"{F(mid)}\" y2=\"{F(s*0.18f)}\" stroke=\"#666\" stroke-width=\"2\"/>");
        var r = s*0.13f;
        var cy = s*0.18f;
        b.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(cy)}\" r=\"{F(r)}\" fill=\"#1a1a1a\" stroke=\"#666\" stroke-width=\"1\"/>");
        // The lit lamp is 65% of the head radius, leaving a dark ring; with s = 100 the head
        // radius is 13 and the lamp radius 8.45.
        b.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(cy)}\" r=\"{F(r*0.65f)}\" fill=\"{color}\"/>");
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderSearchlight(float s, float mid, CellRenderContext ctx)
    {
        var b = new StringBuilder();
        var aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        // Uses the same three-way colour mapping as RenderTrackSignal.
        var color = aspect switch
        {
            SignalAspect.Proceed or SignalAspect.ProceedAboveSpeed => "#22cc22",
            SignalAspect.Caution or SignalAspect.PreliminaryCaution or SignalAspect.SlowDown or SignalAspect.ShortApproach => "#cccc44",
            _ => "#cc4444"
        };
        b.Append($"<line x1=\"{F(mid)}\" y1=\"{F(s*0.08f)}\" x2=\"{F(mid)}\" y2=\"{F(s*0.92f)}\" stroke=\"#666\" stroke-width=\"2\"/>");
        var r = s*0.18f;
        // One large lamp of radius 0.18s, centred 8% of the cell above mid, with the coloured disc
        // drawn at 70% of that radius.
        b.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid-s*0.08f)}\" r=\"{F(r)}\" fill=\"#1a1a1a\" stroke=\"#666\" stroke-width=\"1\"/>");
        b.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid-s*0.08f)}\" r=\"{F(r*0.7f)}\" fill=\"{color}\"/>");
        // The hood is a quadratic arc across the lamp's width whose ends sit 0.3r above the lamp
        // centre and whose control point is 1.4r above it; with s = 100, r is 18, the lamp centre
        // is y = 42, the ends are at y = 36.6 and the control point at y = 16.8.
        b.Append($"<path d=\"M {F(mid-r)} {F(mid-s*0.08f-r*0.3f)} Q {F(mid)} {F(mid-s*0.08f-r*1.4f)} {F(mid+r)} {F(mid-s*0.08f-r*0.3f)}\" fill=\"none\" stroke=\"#555\" stroke-width=\"1.5\"/>");
        return new MarkupString(b.ToString());
    }

    private static MarkupString RenderPositionLight(float s, float mid, CellRenderContext ctx)
    {
        var b = new StringBuilder();
        var aspect = ctx.SignalAspect ?? SignalAspect.Stop;
        b.Append($"<line x1=\"{F(mid)}\" y1=\"{F(s*0.08f)}\" x2=\"{F(mid)}\" y2=\"{F(s*0.92f)}\" stroke=\"#666\" stroke-width=\"2\"/>");
        // The dark disc has radius 0.28s and is centred 4% above mid; the lamps sit on a ring at
        // 65% of that radius.
        var r = s*0.28f;
        var cy = mid - s*0.04f;
        b.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(cy)}\" r=\"{F(r)}\" fill=\"#111\" stroke=\"#666\" stroke-width=\"1\"/>");
        // Eight lamps in a ring
        var lampR = s*0.04f;
        var lampOffset = r*0.65f;
        var colorOn = "#cc8800";
        var colorOff = "#332200";
        for (int i=0;i<8;i++)
        {
            // Angles step by 45° starting at -90°, and since SVG y grows downward, index 0 is
            // straight above the centre and indices advance clockwise: 2 is right, 4 below, 6
            // left, odd ones on the diagonals. With s = 100 the ring radius is 18.2 around (50,
            // 46), so index 2 sits at x = 68.2.
            var angle = i*45f*MathF.PI/180f - MathF.PI/2f;
            var x = mid + lampOffset*(float)Math.Cos((double)angle);
            var y = cy + lampOffset*(float)Math.Sin((double)angle);
            // Each aspect lights an opposite pair: Stop, Warning and any other aspect light 3 and
            // 7 (upper left to lower right), the proceed pair 1 and 5 (upper right to lower left),
            // Caution and SlowDown 0 and 4 (vertical), PreliminaryCaution and ShortApproach 2 and
            // 6 (horizontal).
            var lit = aspect switch
            {
                SignalAspect.Stop or SignalAspect.Warning => i==3 || i==7,
                SignalAspect.Proceed or SignalAspect.ProceedAboveSpeed => i==1 || i==5,
                SignalAspect.Caution or SignalAspect.SlowDown => i==0 || i==4,
                SignalAspect.PreliminaryCaution or SignalAspect.ShortApproach => i==2 || i==6,
                _ => i==3 || i==7
            };
            // Every lamp is drawn on each call; unlit ones use the dim colour so the whole ring
            // stays visible.
            b.Append($"<circle cx=\"{F(x)}\" cy=\"{F(y)}\" r=\"{F(lampR)}\" fill=\"{(lit ? colorOn : colorOff)}\" stroke=\"#444\" stroke-width=\"0.5\"/>");
        }
        return new MarkupString(b.ToString());
    }
}
