// A stand-in replacing Syncfusion.Pdf.Graphics: fonts, brushes, pens, colours, images, string
// formats and the page drawing surface, each handing its work on to PDFsharp's XGraphics.
using PdfSharp.Drawing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Syncfusion.Drawing;
using Color = Syncfusion.Drawing.Color;
using PointF = Syncfusion.Drawing.PointF;
using RectangleF = Syncfusion.Drawing.RectangleF;
using SizeF = Syncfusion.Drawing.SizeF;

namespace Syncfusion.Pdf.Graphics;

public enum PdfFontFamily { Helvetica, Courier, TimesRoman }

/// <summary>Flags with the values of PDFsharp's XFontStyleEx.</summary>
[Flags]
public enum PdfFontStyle { Regular = 0, Bold = 1, Italic = 2 }

public enum PdfTextAlignment { Left, Center, Right }

public enum PdfVerticalAlignment { Top, Middle }

public enum PdfLayoutType { Paginate, OnePage }

public enum PdfLayoutBreakType { FitPage }

public abstract class PdfFont
{
    private static readonly object MeasureLock = new();
    private static XGraphics? _measureContext;

    static PdfFont() => StandInFontResolver.EnsureInstalled();

    protected PdfFont(string family, float size, PdfFontStyle style)
    {
        XFont = new XFont(family, size, (XFontStyleEx)style);
    }

    internal XFont XFont { get; }
    internal float LineHeight => (float)XFont.GetHeight();

    public SizeF MeasureString(string text) => MeasureString(text, null);

    /// <summary>
    /// The format is ignored in this stub. The size is always the widest line's width by the line
    /// count times the font's line height, unlike Syncfusion, which lays the text out with the
    /// given format.
    /// </summary>
    public SizeF MeasureString(string text, PdfStringFormat? format)
    {
        var lines = text.Split('\n');
        return new SizeF(lines.Max(Width), lines.Length * LineHeight);
    }

    internal float Width(string text)
    {
        lock (MeasureLock)
        {
            _measureContext ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            return (float)_measureContext.MeasureString(text.TrimEnd('\r'), XFont).Width;
        }
    }

    /// <summary>Breaks text into lines at its line breaks and, when width is above 0, between words.</summary>
    internal List<string> Wrap(string text, float width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (width > 0 && line.Length > 0 && Width(candidate) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }
            lines.Add(line);
        }
        return lines;
    }
}

public class PdfStandardFont : PdfFont
{
    public PdfStandardFont(PdfFontFamily family, float size, PdfFontStyle style = PdfFontStyle.Regular)
        : base(family switch
        {
            PdfFontFamily.Courier => "Courier",
            PdfFontFamily.TimesRoman => "Times",
            _ => "Helvetica"
        }, size, style) { }
}

public class PdfTrueTypeFont : PdfFont
{
    public PdfTrueTypeFont(Stream fontStream, float size, PdfFontStyle style)
        : base(Register(fontStream), size, style) { }

    private static string Register(Stream fontStream)
    {
        StandInFontResolver.EnsureInstalled();
        using var copy = new MemoryStream();
        fontStream.CopyTo(copy);
        return StandInFontResolver.Register(copy.ToArray());
    }
}

public readonly struct PdfColor
{
    public PdfColor(int red, int green, int blue) => XColor = XColor.FromArgb(red, green, blue);
    private PdfColor(XColor color) => XColor = color;
    internal XColor XColor { get; }
    public static implicit operator PdfColor(Color color) => new(XColor.FromArgb(color.R, color.G, color.B));
    internal static PdfColor From(XColor color) => new(color);
}

public abstract class PdfBrush
{
    internal abstract XBrush XBrush { get; }
}

public class PdfSolidBrush : PdfBrush
{
    public PdfSolidBrush(PdfColor color) => Color = color;
    internal PdfColor Color { get; }
    internal override XBrush XBrush => new XSolidBrush(Color.XColor);
}

public static class PdfBrushes
{
    public static PdfBrush Black => Solid(XColors.Black);
    public static PdfBrush DarkBlue => Solid(XColors.DarkBlue);
    public static PdfBrush DarkGray => Solid(XColors.DarkGray);
    public static PdfBrush DarkGreen => Solid(XColors.DarkGreen);
    public static PdfBrush DarkOrange => Solid(XColors.DarkOrange);
    public static PdfBrush DarkRed => Solid(XColors.DarkRed);
    public static PdfBrush Gray => Solid(XColors.Gray);
    public static PdfBrush LightGray => Solid(XColors.LightGray);
    public static PdfBrush Red => Solid(XColors.Red);
    public static PdfBrush White => Solid(XColors.White);
    public static PdfBrush Yellow => Solid(XColors.Yellow);
    private static PdfSolidBrush Solid(XColor color) => new(PdfColor.From(color));
}

public class PdfPen
{
    public PdfPen(PdfColor color, float width = 1) => XPen = new XPen(color.XColor, width);
    /// <summary>
    /// A brush that is not a solid one gives a black pen in this stub, unlike Syncfusion, which
    /// strokes with the brush it is given.
    /// </summary>
    public PdfPen(PdfBrush brush, float width = 1)
        : this(brush is PdfSolidBrush solid ? solid.Color : PdfColor.From(XColors.Black), width) { }
    internal XPen XPen { get; }
}

public static class PdfPens
{
    public static PdfPen Gray => new(PdfColor.From(XColors.Gray));
    public static PdfPen LightGray => new(PdfColor.From(XColors.LightGray));
}

public class PdfStringFormat
{
    public PdfStringFormat() { }
    public PdfStringFormat(PdfTextAlignment alignment, PdfVerticalAlignment lineAlignment)
    {
        Alignment = alignment;
        LineAlignment = lineAlignment;
    }
    public PdfTextAlignment Alignment { get; set; }
    internal PdfVerticalAlignment LineAlignment { get; }
}

public abstract class PdfImage
{
    internal abstract XImage XImage { get; }
}

public class PdfBitmap : PdfImage, IDisposable
{
    private readonly XImage _image;

    public PdfBitmap(Stream stream)
    {
        var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        _image = FromBytes(bytes.ToArray());
    }

    /// <summary>
    /// PDFsharp reads JPEG, BMP and 8-bit RGB PNG; other images (grey or alpha PNGs such as
    /// QRCoder's, GIF, WebP) are laid on white and handed over as an RGB PNG by ImageSharp.
    /// </summary>
    private static XImage FromBytes(byte[] bytes)
    {
        try
        {
            return XImage.FromStream(new MemoryStream(bytes));
        }
        catch (InvalidOperationException)
        {
            using var decoded = SixLabors.ImageSharp.Image.Load(bytes);
            decoded.Mutate(x => x.BackgroundColor(SixLabors.ImageSharp.Color.White));
            using var rgb = decoded.CloneAs<Rgb24>();
            var png = new MemoryStream();
            rgb.Save(png, new PngEncoder { ColorType = PngColorType.Rgb, BitDepth = PngBitDepth.Bit8 });
            png.Position = 0;
            return XImage.FromStream(png);
        }
    }

    internal override XImage XImage => _image;
    public int Width => _image.PixelWidth;
    public int Height => _image.PixelHeight;
    public void Dispose() => _image.Dispose();
}

public class PdfLayoutFormat
{
    public PdfLayoutType Layout { get; set; }
    public PdfLayoutBreakType Break { get; set; }
    public RectangleF PaginateBounds { get; set; }
}

public class PdfLayoutResult
{
    internal PdfLayoutResult(RectangleF bounds) => Bounds = bounds;
    /// <summary>Where the drawing ended: its part on the last page it reached.</summary>
    public RectangleF Bounds { get; }
}

/// <summary>
/// The drawing surface of a page's client area (the page inside its margins), written through
/// PDFsharp's XGraphics.
/// </summary>
public class PdfGraphics
{
    private readonly PdfPage _page;
    private readonly Stack<XGraphicsState> _states = new();
    private XGraphics? _graphics;

    internal PdfGraphics(PdfPage page) => _page = page;

    internal SizeF ClientSize => _page.GetClientSize();

    private XGraphics G
    {
        get
        {
            if (_graphics is null)
            {
                _graphics = XGraphics.FromPdfPage(_page.Inner, XGraphicsPdfPageOptions.Append);
                _graphics.TranslateTransform(_page.Margin, _page.Margin);
            }
            return _graphics;
        }
    }

    /// <summary>Ends drawing so PDFsharp writes what was drawn into the page.</summary>
    internal void Close()
    {
        _graphics?.Dispose();
        _graphics = null;
        _states.Clear();
    }

    public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point) =>
        DrawString(s, font, brush, point, null);

    public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point, PdfStringFormat? format) =>
        DrawString(s, font, brush, point.X, point.Y, format);

    public void DrawString(string s, PdfFont font, PdfBrush brush, float x, float y) =>
        DrawString(s, font, brush, x, y, null);

    /// <summary>Draws text with its top at y; centred on x or ending at x when so aligned.</summary>
    public void DrawString(string s, PdfFont font, PdfBrush brush, float x, float y, PdfStringFormat? format)
    {
        var alignment = format?.Alignment ?? PdfTextAlignment.Left;
        foreach (var line in font.Wrap(s, 0))
        {
            var width = font.Width(line);
            var left = alignment switch
            {
                PdfTextAlignment.Center => x - width / 2,
                PdfTextAlignment.Right => x - width,
                _ => x
            };
            G.DrawString(line, font.XFont, brush.XBrush, left, y, XStringFormats.TopLeft);
            y += font.LineHeight;
        }
    }

    public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF layout) =>
        DrawString(s, font, brush, layout, null);

    /// <summary>Draws text wrapped between words to the rectangle's width, aligned in it, leaving
    /// out lines past its height (a height of 0 leaves the height open).</summary>
    public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF layout, PdfStringFormat? format)
    {
        var lines = font.Wrap(s, layout.Width);
        if (layout.Height > 0)
            lines = lines.Take(Math.Max(1, (int)(layout.Height / font.LineHeight + 0.01f))).ToList();
        var height = lines.Count * font.LineHeight;
        var y = layout.Y + (layout.Height > 0 && format?.LineAlignment == PdfVerticalAlignment.Middle ? (layout.Height - height) / 2 : 0);
        foreach (var line in lines)
        {
            var slack = layout.Width - font.Width(line);
            var left = layout.X + (format?.Alignment ?? PdfTextAlignment.Left) switch
            {
                PdfTextAlignment.Center => slack / 2,
                PdfTextAlignment.Right => slack,
                _ => 0
            };
            G.DrawString(line, font.XFont, brush.XBrush, left, y, XStringFormats.TopLeft);
            y += font.LineHeight;
        }
    }

    public void DrawRectangle(PdfPen pen, RectangleF r) => DrawRectangle(pen, null, r.X, r.Y, r.Width, r.Height);
    public void DrawRectangle(PdfBrush brush, RectangleF r) => DrawRectangle(null, brush, r.X, r.Y, r.Width, r.Height);
    public void DrawRectangle(PdfPen pen, float x, float y, float width, float height) => DrawRectangle(pen, null, x, y, width, height);
    public void DrawRectangle(PdfBrush brush, float x, float y, float width, float height) => DrawRectangle(null, brush, x, y, width, height);

    public void DrawRectangle(PdfPen? pen, PdfBrush? brush, float x, float y, float width, float height) =>
        G.DrawRectangle(pen?.XPen, brush?.XBrush, x, y, width, height);

    public void DrawEllipse(PdfBrush brush, float x, float y, float width, float height) =>
        G.DrawEllipse(brush.XBrush, x, y, width, height);

    public void DrawLine(PdfPen pen, PointF start, PointF end) => DrawLine(pen, start.X, start.Y, end.X, end.Y);

    public void DrawLine(PdfPen pen, float x1, float y1, float x2, float y2) => G.DrawLine(pen.XPen, x1, y1, x2, y2);

    public void DrawImage(PdfImage image, RectangleF r) => DrawImage(image, r.X, r.Y, r.Width, r.Height);

    public void DrawImage(PdfImage image, float x, float y, float width, float height) =>
        G.DrawImage(image.XImage, x, y, width, height);

    public void Save() => _states.Push(G.Save());

    public void Restore() => G.Restore(_states.Pop());

    public void TranslateTransform(float offsetX, float offsetY) => G.TranslateTransform(offsetX, offsetY);

    public void RotateTransform(float angle) => G.RotateTransform(angle);
}
