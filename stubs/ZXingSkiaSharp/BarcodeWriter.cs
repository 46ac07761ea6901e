// Stand-in for ZXing.Net.Bindings.SkiaSharp (not served here): its writer, a ZXing writer whose
// output is an SKBitmap drawn by SKBitmapRenderer.
using SkiaSharp;
using ZXing.SkiaSharp.Rendering;

namespace ZXing.SkiaSharp;

/// <summary>A barcode writer rendering to <see cref="SKBitmap"/>.</summary>
public class BarcodeWriter : BarcodeWriter<SKBitmap>
{
    public BarcodeWriter() => Renderer = new SKBitmapRenderer();
}
