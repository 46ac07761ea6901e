/*
 * Builds one SVG fragment by walking the geometry's primitives in order and appending one element
 * per primitive, styled from the palette entry for its role and variant. Coordinates are written
 * as given, through one shared number format. Primitives that match no case add nothing to the
 * output.
 */
using System.Globalization;
using System.Text;
using NorraTia.Application.RailCommand.CellRendering;

namespace NorraTia.RailCommand.Rendering;

/// <summary>
/// Translates a <see cref="CellGeometry"/> primitive stream into SVG markup.
/// Geometry is mapped straight through; no orientation work lives here.
/// </summary>
public static class SvgGeometryWriter
{
    public static string Write(CellGeometry geometry)
    {
        // Returns only the opening of a rect tag, with a trailing space, so each rect case can
        // append its own fill and stroke; x and y are left out when both are zero.
        static string XY(RectPrimitive r) =>
            r.X != 0 || r.Y != 0
                ? $"<rect x=\"{F(r.X)}\" y=\"{F(r.Y)}\" width=\"{F(r.Width)}\" height=\"{F(r.Height)}\" "
                : $"<rect width=\"{F(r.Width)}\" height=\"{F(r.Height)}\" ";

        var sb = new StringBuilder();
        foreach (var p in geometry.Primitives)
        {
            var style = CellStylePalette.Resolve(p.Role, p.Variant);
            switch (p)
            {
                case LinePrimitive l:
                    sb.Append($"<line x1=\"{F(l.X1)}\" y1=\"{F(l.Y1)}\" x2=\"{F(l.X2)}\" y2=\"{F(l.Y2)}\" stroke=\"{style.Hex}\" stroke-width=\"{style.StrokeWidth}\"/>");
                    break;

                case QuadBezierPrimitive q:
                    sb.Append($"<path d=\"M{F(q.StartX)},{F(q.StartY)} Q{F(q.ControlX)},{F(q.ControlY)} {F(q.EndX)},{F(q.EndY)}\" stroke=\"{style.Hex}\" stroke-width=\"{style.StrokeWidth}\" fill=\"none\"/>");
                    break;

                // This guarded case must stay above the plain circle case, or ringed circles would
                // lose their stroke.
                case CirclePrimitive c when style.RingHex is not null:
                    sb.Append($"<circle cx=\"{F(c.CenterX)}\" cy=\"{F(c.CenterY)}\" r=\"{F(c.Radius)}\" fill=\"{style.Hex}\" stroke=\"{style.RingHex}\" stroke-width=\"{style.StrokeWidth}\"/>");
                    break;

                case CirclePrimitive c:
                    sb.Append($"<circle cx=\"{F(c.CenterX)}\" cy=\"{F(c.CenterY)}\" r=\"{F(c.Radius)}\" fill=\"{style.Hex}\"/>");
                    break;

                // Dashed rects use a fixed 3,3 dash pattern and no stroke width.
                case RectPrimitive r when style.Dashed:
                    sb.Append(XY(r) + "fill=\"none\" stroke=\"" + style.Hex + "\" stroke-dasharray=\"3,3\"/>");
                    break;

                case RectPrimitive r:
                    sb.Append(XY(r) + $"fill=\"none\" stroke=\"{style.Hex}\" stroke-width=\"{style.StrokeWidth}\"/>");
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Rounds to at most one decimal and drops a zero fraction, so 3.0 gives "3" and 3.5 gives
    /// "3.5"; the invariant culture keeps a dot as the decimal separator.
    /// </summary>
    public static string Format(float v) =>
        v.ToString("0.#", CultureInfo.InvariantCulture);

    private static string F(float v) => Format(v);
}
