/*
 * Turns one editor cell into drawing calls on an Avalonia DrawingContext, choosing a path first by
 * the cell's band and then by its code string. Track cells and left or right switch turnouts get
 * primitives from the shared geometry producer, memoize them in two dictionaries and pass them to
 * the painter. Every other shape is drawn here, with coordinates scaled from the cell size, so s =
 * 40 puts the midpoint at 20. On each call, operate mode and the turnout, signal and occupancy
 * values in the render context choose the colors, and pens and brushes come from the shared
 * palette, which memoizes them by color, width and cap.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.RailCommand.Rendering;

namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>
/// Band dispatcher. Track geometry comes from the shared
/// <see cref="CellGeometryProducer"/> (produced once per key, cached here)
/// and is painted by <see cref="IrCellPainter"/>. Wye, three-way and
/// turntable turnouts, signals, detection and generic glyphs are drawn
/// directly by this class.
/// </summary>
public sealed class CellRenderer
{
    /// <summary>
    /// The same palette instance is handed to the painter, so both draw with pens and brushes from
    /// one memo.
    /// </summary>
    private readonly SchematicPalette _palette;
    private readonly IrCellPainter _irPainter;

    // Reusable geometry keyed by its construction inputs.
    private readonly Dictionary<string, Geometry> _geometry = new();

    /// <summary>
    /// Only code, cell size and whether the block is occupied form the key, so any later call with
    /// the same three values reuses the first geometry produced for them.
    /// </summary>
    private readonly Dictionary<(string Code, int CellSize, bool Occupied), CellGeometry> _irCache = new();
    /// <summary>
    /// Keyed by hand, cell size, turnout position (null when the context carries none) and operate
    /// mode, the inputs TurnoutSwitchIr passes into the key.
    /// </summary>
    private readonly Dictionary<(bool IsRight, int CellSize, TurnoutPosition? Position, bool Operate), CellGeometry> _turnoutCache = new();

    /// <summary>
    /// Hex strings go to the palette, which parses each one once and keeps one brush per string, so
    /// these constants cost no allocation per frame.
    /// </summary>
    private const string RailIdle = "#c0c0c0";
    private const string RailOccupied = "#cc4444";
    private const string GaugeIdle  = "#888";
    private const string GaugeOccupied = "#993333";
    private const string Tie         = "#8B7355";
    private const string MastGrey    = "#666";
    private const string HousingDark = "#1a1a1a";
    private const string Green    = "#44cc44";
    private const string LitGreen = "#22cc22";
    private const string Amber    = "#cccc44";
    private const string Red      = "#cc4444";
    private const string Dark     = "#333";
    private const string PointIdle = "#4488cc";
    private const string Off      = "#555";

    public CellRenderer(SchematicPalette palette)
    {
        _palette   = palette;
        _irPainter = new IrCellPainter(palette);
    }

    /// <summary>
    /// Bands without a case here, such as Route or Alert, fall to the generic glyph.
    /// </summary>
    public void DrawCell(DrawingContext dc, in EditorCell cell, CellRenderContext ctx)
    {
        switch (cell.Band)
        {
            case SwitchboardBand.Track:
                _irPainter.Draw(dc, TrackGeometryIr(cell.Code, ctx));
                break;
            case SwitchboardBand.Turnout:
                DrawTurnout(dc, cell.Code, ctx);
                break;
            case SwitchboardBand.Signal:
                DrawSignal(dc, cell.Code, ctx);
                break;
            case SwitchboardBand.Detection:
                DrawDetection(dc, ctx);
                break;
            default:
                DrawGenericGlyph(dc, cell.Band, ctx);
                break;
        }
    }

    private CellGeometry TrackGeometryIr(string code, CellRenderContext ctx)
    {
        // Occupancy collapses to a bool, so a Reserved block and a Clear block share the same
        // cache entry.
        var key = (code, ctx.CellSize, ctx.BlockOccupancy == BlockOccupancy.Occupied);
        if (!_irCache.TryGetValue(key, out var geometry))
        {
            geometry = CellGeometryProducer.TrackGeometry(code, ctx);
            _irCache[key] = geometry;
        }
        return geometry;
    }

    private void DrawTurnout(DrawingContext dc, string code, CellRenderContext ctx)
    {
        // The size is converted to double so fractions such as s * 0.33 are not cut off by integer
        // arithmetic.
        var s   = (double)ctx.CellSize;
        var mid = s / 2;
        switch (code)
        {
            case "turnout-right":
                _irPainter.Draw(dc, TurnoutSwitchIr(isRight: true, ctx));
                break;
            case "turnout-left":
            // "switch" and "special-switch" reuse the left-hand switch geometry.
            case "switch":
            case "special-switch":
                _irPainter.Draw(dc, TurnoutSwitchIr(isRight: false, ctx));
                break;
            case "turnout-wye":
                DrawWye(dc, s, mid, ctx);
                break;
            case "turnout-three-way":
                DrawThreeWay(dc, s, mid, ctx);
                break;
            case "turntable":
                DrawTurntable(dc, s, mid, ctx);
                break;
            // Any unrecognised turnout code draws an outlined placeholder square.
            default:
                DrawUnknown(dc, s);
                break;
        }
    }

    private CellGeometry TurnoutSwitchIr(bool isRight, CellRenderContext ctx)
    {
        var key = (isRight, ctx.CellSize, ctx.TurnoutState, ctx.IsOperateMode);
        if (!_turnoutCache.TryGetValue(key, out var geometry))
        {
            geometry = CellGeometryProducer.TurnoutSwitch(isRight, ctx);
            _turnoutCache[key] = geometry;
        }
        return geometry;
    }

    private void DrawWye(DrawingContext dc, double s, double mid, CellRenderContext ctx)
    {
        // The stem starts at -inset, past the cell's left edge: with s = 40 it runs from x = -8.8
        // to 13.2, and both legs fan from (13.2, 20) to the right-hand corners.
        var inset = s * 0.22;
        dc.DrawLine(_palette.Pen(ctx.IsOperateMode ? GaugeIdle : RailIdle, 3, PenLineCap.Flat), new Point(-inset, mid), new Point(s * 0.33, mid));
        // Both flags are false outside operate mode, and in operate mode an Intermediate or null
        // position lights neither leg, leaving both Off.
        var leftOnNormal  = ctx.TurnoutState == TurnoutPosition.Normal && ctx.IsOperateMode;
        var rightOnReverse = ctx.TurnoutState == TurnoutPosition.Reverse && ctx.IsOperateMode;
        var leftColor  = ctx.IsOperateMode ? (leftOnNormal ? Green : Off) : RailIdle;
        var rightColor = ctx.IsOperateMode ? (rightOnReverse ? Amber : Off) : RailIdle;
        dc.DrawLine(_palette.Pen(leftColor, 2.5, PenLineCap.Flat), new Point(s * 0.33, mid), new Point(s, 0));
        dc.DrawLine(_palette.Pen(rightColor, 2.5, PenLineCap.Flat), new Point(s * 0.33, mid), new Point(s, s));

        // Point indicator: shows present position (green Normal, amber Reverse)
        var pointerColor = (leftOnNormal ? Green : rightOnReverse ? Amber : (ctx.IsOperateMode ? Off : PointIdle));
        // The fork dot has radius 0.075s, which is 3 at s = 40, and takes the lit leg's color,
        // Off, or PointIdle when editing.
        dc.DrawEllipse(_palette.Brush(pointerColor), null, new Point(s * 0.33, mid), s * 0.075, s * 0.075);
    }

    private void DrawThreeWay(DrawingContext dc, double s, double mid, CellRenderContext ctx)
    {
        var inset = s * 0.22;
        var normalOnStraight  = ctx.TurnoutState == TurnoutPosition.Normal && ctx.IsOperateMode;
        var alternateOnBranch = ctx.TurnoutState == TurnoutPosition.Reverse && ctx.IsOperateMode;
        var straightColor     = ctx.IsOperateMode ? (normalOnStraight ? Green : Off) : RailIdle;
        var branchColor       = ctx.IsOperateMode ? (alternateOnBranch ? Amber : Off) : RailIdle;
        var pointerColor      = (normalOnStraight ? Green : alternateOnBranch ? Amber : (ctx.IsOperateMode ? Off : PointIdle));
        // The straight road runs from -inset to s + inset, so it crosses both cell edges.
        dc.DrawLine(_palette.Pen(straightColor, 3, PenLineCap.Flat), new Point(-inset, mid), new Point(s + inset, mid));
        // Both diagonals share branchColor, so Reverse lights the two branches together.
        dc.DrawLine(_palette.Pen(branchColor, 2, PenLineCap.Flat), new Point(s * 0.33, mid), new Point(s, 0));
        dc.DrawLine(_palette.Pen(branchColor, 2, PenLineCap.Flat), new Point(s * 0.33, mid), new Point(s, s));
        dc.DrawEllipse(_palette.Brush(pointerColor), null, new Point(s * 0.33, mid), s * 0.075, s * 0.075);
    }

    private void DrawTurntable(DrawingContext dc, double s, double mid, CellRenderContext ctx)
    {
        var r = s * 0.38;
        // Intermediate shows Amber even outside operate mode. Otherwise the rim is Green in
        // operate mode and RailIdle when editing.
        var rimColor = ctx.TurnoutState == TurnoutPosition.Intermediate ? Amber
                     : (ctx.IsOperateMode ? Green : RailIdle);
        // The pit ring keeps MastGrey in every state. Its radius is 0.38s, which is 15.2 at s =
        // 40.
        dc.DrawEllipse(null, _palette.Pen(MastGrey, 2, PenLineCap.Flat), new Point(mid, mid), r, r);
        dc.DrawLine(_palette.Pen(rimColor, 3, PenLineCap.Flat), new Point(mid - r, mid), new Point(mid + r, mid));
        dc.DrawEllipse(_palette.Brush(rimColor), null, new Point(mid, mid), s * 0.07, s * 0.07);

        // The stubs join the cell edges to the pit. They follow the rim color only in operate
        // mode.
        var bridgeColor = ctx.IsOperateMode ? rimColor : GaugeIdle;
        dc.DrawLine(_palette.Pen(bridgeColor, 1.5, PenLineCap.Flat), new Point(0, mid), new Point(mid - r, mid));
        dc.DrawLine(_palette.Pen(bridgeColor, 1.5, PenLineCap.Flat), new Point(mid + r, mid), new Point(s, mid));
    }

    /// <summary>
    /// Paints a signal column downward: a mast line, an aspect-sized housing
    /// rect, and small aspect lamps down its axis. The glyph holds no aspect
    /// value of its own - it receives one through ctx.SignalAspect and echoes it.
    /// </summary>
    private void DrawSignal(DrawingContext dc, string code, CellRenderContext ctx)
    {
        var s   = (double)ctx.CellSize;
        var mid = s / 2;
        switch (code)
        {
            case "signal-2-aspect":
            case "signal-mast-2-head":
                DrawAspectColumn(dc, s, mid, aspects: 2, ctx);
                break;
            case "signal-3-aspect":
            case "signal-mast-3-head":
                DrawAspectColumn(dc, s, mid, aspects: 3, ctx);
                break;
            case "signal-4-aspect":
                DrawAspectColumn(dc, s, mid, aspects: 4, ctx);
                break;
            default:
                DrawGenericSignal(dc, s, mid, ctx);
                break;
        }
    }

    /// <summary>
    /// With s = 40 and 3 aspects, the mast sits at x = 16 and the housing is 12.8 × 24.8 at (17.6,
    /// 7.6). The lamps have r = 3.12, are centred at x = 24 and sit at y = 13.8, 20 and 26.2.
    /// </summary>
    private void DrawAspectColumn(DrawingContext dc, double s, double mid, int aspects, CellRenderContext ctx)
    {
        var mastX = mid - s * 0.1;
        // Roomier spacing: fewer aspects, more breathing room
        var mastPad = aspects == 2 ? 0.08 : aspects == 3 ? 0.06 : 0.04;
        // The mast pad shrinks as aspects grow, so taller columns run closer to the cell's top and
        // bottom.
        dc.DrawLine(_palette.Pen(MastGrey, 2, PenLineCap.Flat),
            new Point(mastX, s * mastPad), new Point(mastX, s * (1 - mastPad)));

        // Larger housing for better visibility
        var w = s * 0.32;
        // The housing height grows with the lamp count: 0.48s, 0.62s, then 0.76s for four or more.
        var h = aspects == 2 ? s * 0.48 : aspects == 3 ? s * 0.62 : s * 0.76;
        var hx = mastX + s * 0.04;
        var hy = mid - h / 2;
        dc.DrawRectangle(_palette.Brush(HousingDark),
            _palette.Pen(MastGrey, 1), new Rect(hx, hy, w, h),
            radiusX: 4, radiusY: 4);

        // Larger, more distinct lamps
        var r = aspects == 2 ? s * 0.085 : aspects == 3 ? s * 0.078 : s * 0.07;
        var lampX = hx + w / 2;
        // Dividing by aspects + 1 leaves a gap of one spacing above the first lamp and below the
        // last.
        var spacing = h / (aspects + 1);
        for (var i = 0; i < aspects; i++)
        {
            var y = hy + spacing * (i + 1);
            // Index 0 is the top lamp, and each lamp independently decides whether it is lit.
            var lit = AspectColor(i, aspects, ctx.SignalAspect);
            dc.DrawEllipse(_palette.Brush(lit),
                _palette.Pen(Dark, 0.5), new Point(lampX, y), r, r);
        }
    }

    private void DrawGenericSignal(DrawingContext dc, double s, double mid, CellRenderContext ctx)
    {
        var mastX = mid;
        // The generic mast runs from 0.15s to 0.9s, with its lamp near the top at 0.25s.
        dc.DrawLine(_palette.Pen(Off, 2, PenLineCap.Flat), new Point(mastX, s * 0.15), new Point(mastX, s * 0.9));
        // Roomier single lamp housing
        dc.DrawEllipse(_palette.Brush(HousingDark), _palette.Pen(Off, 1), new Point(mid, s * 0.25), s * 0.12, s * 0.12);
        // The literals equal the Red, LitGreen and Amber constants. Unlisted aspects and a null
        // aspect fall to the stop color.
        var lampColor = ctx.SignalAspect switch
        {
            SignalAspect.Stop or SignalAspect.RestrictingSpeed => "#cc4444",
            SignalAspect.Clear or SignalAspect.Advance_Approach => "#22cc22",
            SignalAspect.Approach or SignalAspect.Approach_Limited => "#cccc44",
            _ => "#cc4444",
        };
        dc.DrawEllipse(_palette.Brush(lampColor), null, new Point(mid, s * 0.25), s * 0.08, s * 0.08);
    }

    /// <summary>
    /// Stop and RestrictingSpeed light the top lamp and Clear-type aspects light the bottom one.
    /// Approach-type aspects light index total / 2 in integer division: lamp 1 of 3 (the middle),
    /// lamp 2 of 4, and lamp 1 of 2, which is the bottom lamp. A null aspect becomes the enum's
    /// default value and is matched like that value.
    /// </summary>
    private static string AspectColor(int index, int total, SignalAspect? aspect) => aspect.GetValueOrDefault() switch
    {
        SignalAspect.Stop                => index == 0 ? "#cc4444" : Dark,
        SignalAspect.Clear
        or SignalAspect.Advance_Approach => index == total - 1 ? LitGreen : Dark,
        SignalAspect.Approach
        or SignalAspect.Approach_Limited
        or SignalAspect.Limited
        or SignalAspect.Advance          => index == total / 2 ? Amber : Dark,
        SignalAspect.RestrictingSpeed    => index == 0 ? "#cc4444" : Dark,
        _                                => Dark,
    };

    /// <summary>
    /// Detection: an occupancy HIGHLIGHT band across the cell, drawn translucent
    /// so the rail strokes the geometry layer has already painted under it remain
    /// readable. No marker, no owner glyph, no connector - the band IS the place.
    /// </summary>
    private void DrawDetection(DrawingContext dc, CellRenderContext ctx)
    {
        var s = (double)ctx.CellSize;
        // Alpha rises with urgency: 70 for occupied, 55 reserved, 35 clear, and 25 for any other
        // state.
        var (hex, alpha) = ctx.BlockOccupancy switch
        {
            BlockOccupancy.Occupied => ("#cc4444",  (byte)70),
            BlockOccupancy.Reserved => (Amber,      (byte)55),
            BlockOccupancy.Clear    => (LitGreen,   (byte)35),
            _                       => (PointIdle,  (byte)25),
        };

        // The band is inset 6% at the sides and 18% at top and bottom: at s = 40 that is (2.4,
        // 7.2) and 35.2 × 25.6.
        var band = new Rect(s * 0.06, s * 0.18, s * 0.88, s * 0.64);
        // The fill is translucent, but the 1 px outline uses the same hex at full opacity, so the
        // band's edge stays sharp.
        dc.DrawRectangle(_palette.Translucent(hex, alpha),
                         _palette.Pen(hex, 1), band, 3d, 3d);
    }

    private void DrawGenericGlyph(DrawingContext dc, SwitchboardBand band, CellRenderContext ctx)
    {
        var s   = (double)ctx.CellSize;
        var mid = s / 2;
        // Crossing shares Amber with Derived, and Grade shares the fallback GaugeIdle.
        var color = band switch
        {
            SwitchboardBand.Route    => Green,
            SwitchboardBand.Alert    => Red,
            SwitchboardBand.Derived  => Amber,
            SwitchboardBand.Crossing => Amber,
            SwitchboardBand.Grade    => GaugeIdle,
            SwitchboardBand.Zone     => PointIdle,
            _ => GaugeIdle,
        };
        // Strong glyph background separation so glyphs read independently from tracks
        dc.DrawRectangle(_palette.Brush(HousingDark), _palette.Pen(Off, 1), new Rect(s * 0.2, s * 0.2, s * 0.6, s * 0.6), 3, 3);
        // The colored dot has radius 0.12s and sits inside the dark square that spans 0.2s to
        // 0.8s.
        dc.DrawEllipse(_palette.Brush(color), null, new Point(mid, mid), s * 0.12, s * 0.12);
    }

    private void DrawUnknown(DrawingContext dc, double s)
    {
        // The outline spans 10% to 90% of the cell and is not filled.
        dc.DrawRectangle(null, _palette.Pen(Off, 1), new Rect(s * 0.1, s * 0.1, s * 0.8, s * 0.8));
    }

    /// <summary>
    /// The key alone decides reuse: on a hit, the coordinates passed in are ignored and the stored
    /// curve is returned.
    /// </summary>
    private Geometry Quad(string key, double sx, double sy, double cx, double cy, double ex, double ey)
    {
        if (_geometry.TryGetValue(key, out var g)) return g;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // Not filled and left open by EndFigure(false), so the curve can only be stroked.
            ctx.BeginFigure(new Point(sx, sy), isFilled: false);
            ctx.QuadraticBezierTo(new Point(cx, cy), new Point(ex, ey));
            ctx.EndFigure(false);
        }
        _geometry[key] = geo;
        return geo;
    }
}
