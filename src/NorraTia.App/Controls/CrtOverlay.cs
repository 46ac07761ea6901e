using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace NorraTia.App.Controls;

/// <summary>CRT look laid over a window: faint horizontal scanlines. It takes no input.</summary>
public class CrtOverlay : Control
{
    private static readonly IPen ScanlinePen = new Pen(new SolidColorBrush(Colors.Black, 0.06), 1);

    public CrtOverlay() => IsHitTestVisible = false;

    public override void Render(DrawingContext context)
    {
        for (double y = 0.5; y < Bounds.Height; y += 3)
            context.DrawLine(ScanlinePen, new Point(0, y), new Point(Bounds.Width, y));
    }
}
