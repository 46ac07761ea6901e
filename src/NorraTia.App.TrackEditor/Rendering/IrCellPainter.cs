/*
 * Strokes and fills the primitives of a shared cell geometry onto an Avalonia DrawingContext in
 * list order. Each primitive's role and variant are resolved to a color, width, ring and dash
 * style, and the primitive's concrete type picks the draw call. Curve geometries and dashed pens
 * are memoized here, and solid pens and brushes come from the shared palette.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AppGeo = NorraTia.Application.RailCommand.CellRendering;
using NorraTia.RailCommand.Rendering;

namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>
/// Paints the shared cell geometry onto the editor's DrawingContext - the one
/// place where shared primitive data meets Avalonia.Media.
/// </summary>
public sealed class IrCellPainter
{
    private readonly SchematicPalette                                        _palette;
    /// <summary>
    /// Keyed by the primitive itself, so reuse follows that type's equality.
    /// </summary>
    private readonly Dictionary<AppGeo.QuadBezierPrimitive, Geometry>        _quads = new();
    /// <summary>
    /// Dashed pens are kept apart from the palette's pens because their dash style is part of the
    /// key.
    /// </summary>
    private readonly Dictionary<(string, double), ImmutablePen>              _dashedPens = new();

    public IrCellPainter(SchematicPalette palette) => _palette = palette;

    public void Draw(DrawingContext dc, AppGeo.CellGeometry geometry)
    {
        var primitives = geometry.Primitives;
        // Primitives of a type not matched below are skipped without drawing.
        for (var i = 0; i < primitives.Count; i++)
        {
            var primitive = primitives[i];
            // The style is resolved again for each primitive, so two primitives that share a role
            // but differ in variant can paint differently.
            var style     = CellStylePalette.Resolve(primitive.Role, primitive.Variant);
            switch (primitive)
            {
                case AppGeo.LinePrimitive line:
                    dc.DrawLine(
                        _palette.Pen(style.Hex, style.StrokeWidth, PenLineCap.Flat),
                        new Point(line.X1, line.Y1), new Point(line.X2, line.Y2));
                    break;
                case AppGeo.QuadBezierPrimitive q:
                    dc.DrawGeometry(null, _palette.Pen(style.Hex, style.StrokeWidth, PenLineCap.Flat), Quad(q));
                    break;
                case AppGeo.CirclePrimitive circle:
                    // A ring is drawn only when the style carries a RingHex, and its width is at
                    // least 1 even if the stroke width is smaller.
                    var ring = style.RingHex is { } r ? _palette.Pen(r, System.Math.Max(style.StrokeWidth, 1), PenLineCap.Flat) : null;
                    dc.DrawEllipse(_palette.Brush(style.Hex), ring, new Point(circle.CenterX, circle.CenterY), circle.Radius, circle.Radius);
                    break;
                case AppGeo.RectPrimitive rect:
                    // Rectangles are outline-only, and a stroke width below 1 is raised to 1.
                    var pen = style.Dashed
                        ? DashedPen(style.Hex, System.Math.Max(style.StrokeWidth, 1))
                        : _palette.Pen(style.Hex, System.Math.Max(style.StrokeWidth, 1), PenLineCap.Flat);
                    dc.DrawRectangle(null, pen, new Rect(rect.X, rect.Y, rect.Width, rect.Height));
                    break;
            }
        }
    }

    private Geometry Quad(AppGeo.QuadBezierPrimitive q)
    {
        // On a hit, the stored StreamGeometry is returned without being rebuilt.
        if (_quads.TryGetValue(q, out var g)) return g;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(q.StartX, q.StartY), isFilled: false);
            ctx.QuadraticBezierTo(new Point(q.ControlX, q.ControlY), new Point(q.EndX, q.EndY));
            ctx.EndFigure(false);
        }
        _quads[q] = geo;
        return geo;
    }

    // Dash geometry reads disconnected vias: 3px dashes and 3px gaps.
    private ImmutablePen DashedPen(string hex, double width)
    {
        var key = (hex, width);
        if (_dashedPens.TryGetValue(key, out var pen)) return pen;
        // Avalonia scales dash lengths by pen thickness, so 3 / width yields 3 px on screen: a
        // width of 2 gives 1.5 units, which scale to 3 px dashes and 3 px gaps.
        pen = new ImmutablePen(
            _palette.Brush(hex),
            width,
            new ImmutableDashStyle([3 / width, 3 / width], 0));
        _dashedPens[key] = pen;
        return pen;
    }
}
