// A stand-in replacing Syncfusion.Pdf.Barcode: a QR code whose modules QRCoder works out and
// the PDFsharp-backed PdfGraphics draws as filled squares.
using QRCoder;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Barcode;

public enum PdfErrorCorrectionLevel { Medium }

public class PdfQRBarcode
{
    public string Text { get; set; } = "";
    /// <summary>The side of one module, in points.</summary>
    public float XDimension { get; set; } = 1;
    public PdfErrorCorrectionLevel ErrorCorrectionLevel { get; set; } = PdfErrorCorrectionLevel.Medium;

    public void Draw(PdfPage page, PointF location)
    {
        using var generator = new QRCodeGenerator();
        // Medium, the one level callers set, is QR's level M.
        using var data = generator.CreateQrCode(Text, QRCodeGenerator.ECCLevel.M);
        var black = PdfBrushes.Black;
        for (var row = 0; row < data.ModuleMatrix.Count; row++)
            for (var column = 0; column < data.ModuleMatrix[row].Count; column++)
                if (data.ModuleMatrix[row][column])
                    page.Graphics.DrawRectangle(black, location.X + column * XDimension, location.Y + row * XDimension, XDimension, XDimension);
    }
}
