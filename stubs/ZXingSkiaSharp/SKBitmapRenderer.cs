// Stand-in for ZXing.Net.Bindings.SkiaSharp (not served here): renders a barcode's bit matrix
// into an SKBitmap, one black or white pixel per module cell.
using SkiaSharp;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.SkiaSharp.Rendering;

/// <summary>Draws a <see cref="BitMatrix"/> as a black-on-white <see cref="SKBitmap"/>.</summary>
public class SKBitmapRenderer : IBarcodeRenderer<SKBitmap>
{
    public SKBitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
        => Render(matrix, format, content, new EncodingOptions());

    public SKBitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
    {
        var bitmap = new SKBitmap(matrix.Width, matrix.Height);
        for (var y = 0; y < matrix.Height; y++)
            for (var x = 0; x < matrix.Width; x++)
                bitmap.SetPixel(x, y, matrix[x, y] ? SKColors.Black : SKColors.White);
        return bitmap;
    }
}
