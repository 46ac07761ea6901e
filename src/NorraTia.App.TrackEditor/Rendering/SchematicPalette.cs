using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorraTia.App.TrackEditor.Rendering;

public sealed class SchematicPalette
{
    // Immutable brushes memoized once, shared across redraws.
    private readonly Dictionary<string, ImmutableSolidColorBrush>                       _brushes = new();
    /// <summary>
    /// Pens are keyed by colour, width and cap, so each distinct combination is built once and
    /// reused.
    /// </summary>
    private readonly Dictionary<(string Hex, double Width, PenLineCap Cap), ImmutablePen> _pens    = new();

    public ImmutableSolidColorBrush Brush(string hex)
    {
        if (!_brushes.TryGetValue(hex, out var brush))
        {
            brush          = new ImmutableSolidColorBrush(Color.Parse(hex));
            _brushes[hex]  = brush;
        }
        return brush;
    }

    public ImmutableSolidColorBrush Brush(Color color)
    {
        var key = color.ToString();
        if (!_brushes.TryGetValue(key, out var brush))
        {
            brush         = new ImmutableSolidColorBrush(color);
            _brushes[key] = brush;
        }
        return brush;
    }

    public ImmutablePen Pen(string hex, double width = 1, PenLineCap cap = PenLineCap.Flat)
    {
        var key = (hex, width, cap);
        if (!_pens.TryGetValue(key, out var pen))
        {
            pen        = new ImmutablePen(Brush(hex), width, lineCap: cap, lineJoin: PenLineJoin.Round);
            _pens[key] = pen;
        }
        return pen;
    }

    /// <summary>
    /// A hex color at the given alpha, as a memoized translucent brush. The one
    /// renderer helper that composes a color with an alpha - occupancy highlight
    /// bands read this instead of carrying their own color/alpha pairs.
    /// </summary>
    public ImmutableSolidColorBrush Translucent(string hex, byte alpha)
    {
        // Any alpha in the hex string is dropped; only its RGB is kept under the given alpha.
        var c = Color.Parse(hex);
        return Brush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }
}
