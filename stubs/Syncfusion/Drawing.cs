// A stand-in replacing Syncfusion.Drawing: the plain geometry and colour values NorraTia's report
// code passes to the PDF and spreadsheet stand-ins (which hand on to PDFsharp and ClosedXML).
namespace Syncfusion.Drawing;

public struct PointF
{
    public PointF(float x, float y) { X = x; Y = y; }
    public float X { get; set; }
    public float Y { get; set; }
}

public struct SizeF
{
    public SizeF(float width, float height) { Width = width; Height = height; }
    public float Width { get; set; }
    public float Height { get; set; }
}

public struct RectangleF
{
    public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float Bottom => Y + Height;
}

public readonly struct Color
{
    private Color(int r, int g, int b) { R = (byte)r; G = (byte)g; B = (byte)b; }
    internal byte R { get; }
    internal byte G { get; }
    internal byte B { get; }
    public static Color FromArgb(int red, int green, int blue) => new(red, green, blue);
    public static Color Red => FromArgb(255, 0, 0);
    public static Color Gray => FromArgb(128, 128, 128);
}
