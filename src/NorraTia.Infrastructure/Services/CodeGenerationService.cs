/*
 * Turns a request into a barcode or 2D code, either as SVG text or as PNG bytes, using ZXing, and
 * lays batches of those codes out as labels on one PDF page with Syncfusion. GenerateAsync
 * validates and normalises the symbology, then calls GenerateSvg and/or GeneratePng. Each of those
 * asks GetFormatAndOptions for the ZXing format and pixel sizes, and asks GetContentFor for the
 * text to encode. GenerateBatchPdfAsync calls GenerateAsync once per id with PNG output only, then
 * draws each image into a grid cell whose positions come from template millimetres converted to
 * points.
 */
using NorraTia.Application.Interfaces;
using ZXing;
using ZXing.QrCode.Internal;
using ZXing.Rendering;
using ZXing.SkiaSharp;
using ZXing.SkiaSharp.Rendering;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using SkiaSharp;

namespace NorraTia.Infrastructure.Services;

public sealed class CodeGenerationService : ICodeGenerationService
{
    private readonly Microsoft.Extensions.Logging.ILogger<CodeGenerationService> _logger;

    public CodeGenerationService(Microsoft.Extensions.Logging.ILogger<CodeGenerationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Throws ArgumentException when the symbology is null, empty or blank. Each output is built
    /// only when its flag is set, so with both flags false the result comes back with neither
    /// output filled in. The work runs synchronously and is wrapped in a completed task, and ct is
    /// never checked.
    /// </summary>
    public async Task<CodeGenerateResult> GenerateAsync(CodeGenerateRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Symbology))
            throw new ArgumentException("Symbology is required", nameof(request.Symbology));

        var result = new CodeGenerateResult();
        // Trimming here matters because the switch in GetFormatAndOptions lowercases but does not
        // trim, so " qr " would otherwise hit the unsupported branch.
        var normalized = request.Symbology.Trim().ToLowerInvariant();

        if (request.ReturnSvg)
        {
            result.SvgContent = GenerateSvg(normalized, request.BarcodeType, request);
        }

        if (request.ReturnPng)
        {
            result.PngBytes = GeneratePng(normalized, request.BarcodeType, request);
        }

        return await Task.FromResult(result);
    }

    /// <summary>
    /// Uses a single page with no overflow. Every id is rendered, but only the first Rows × Columns
    /// images are placed, and the rest are dropped.
    /// </summary>
    public async Task<byte[]> GenerateBatchPdfAsync(BatchPdfRequest request, CancellationToken ct = default)
    {
        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var g = page.Graphics;
        // Template sizes arrive in millimetres and Syncfusion draws in points (72 per inch). For
        // example, a 50.8 mm label width becomes 144 pt.
        var marginTop = MmToPoints(request.Template.MarginTopMm);
        var marginLeft = MmToPoints(request.Template.MarginLeftMm);
        var labelW = MmToPoints(request.Template.LabelWidthMm);
        var labelH = MmToPoints(request.Template.LabelHeightMm);
        var pitchX = MmToPoints(request.Template.HorizontalPitchMm);
        var pitchY = MmToPoints(request.Template.VerticalPitchMm);

        // Offsets from the request
        float startX = marginLeft + (float)request.OffsetXmm / 25.4f * 72f;
        // The offsets use the same millimetre-to-point formula as MmToPoints and are added to the
        // margins. Negative offsets move the whole grid up or left.
        float startY = marginTop + (float)request.OffsetYmm / 25.4f * 72f;

        // Generate images (PNG) for each id and decode them
        var bitmaps = new List<SKBitmap>(request.RollingStockIds.Count);
        foreach (var id in request.RollingStockIds)
        {
            var r = await GenerateAsync(new CodeGenerateRequest
            {
                RollingStockId = id,
                Symbology = request.Symbology,
                BarcodeType = request.BarcodeType,
                SizeMm = request.SizeMm,
                XDimensionMm = request.XDimensionMm,
                BarHeightMm = request.BarHeightMm,
                ReturnSvg = false,
                ReturnPng = true
            }, ct);
            // Guards the decode step so a missing PNG stops the batch instead of feeding an empty
            // stream to SkiaSharp.
            if (r.PngBytes is null) throw new InvalidOperationException("PNG generation failed");
            using (var pngStream = new MemoryStream(r.PngBytes))
            {
                bitmaps.Add(SKBitmap.Decode(pngStream));
            }
        }

        // Clamping means a template with zero or negative columns or rows still places one cell.
        var columns = Math.Max(1, request.Template.Columns);
        var rows = Math.Max(1, request.Template.Rows);
        var index = 0;

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < columns; col++)
            {
                // This exits only the inner loop, but once the images run out, every later row
                // also breaks at its first column, so nothing further is drawn.
                if (index >= bitmaps.Count) break;

                // Cells advance by pitch, not by label size. For example, with startX 10 pt and
                // pitchX 60 pt, column 2 starts at 130 pt.
                float x = startX + col * pitchX;
                float y = startY + row * pitchY;
                var bitmap = bitmaps[index++];

                // The image is drawn into this label-sized rectangle, so the image's own pixel
                // size does not set its printed size.
                var rect = new Syncfusion.Drawing.RectangleF(x, y, labelW, labelH);
                using var ms = new MemoryStream();
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    data.SaveTo(ms);
                }
                // The stream must be rewound after SaveTo so PdfBitmap reads the PNG from its
                // first byte rather than from the end.
                ms.Position = 0;
                using var gPdf = new PdfBitmap(ms);
                g.DrawImage(gPdf, rect);
            }
        }

        using var outMs = new MemoryStream();
        document.Save(outMs);
        return outMs.ToArray();
    }

    private static string GenerateSvg(string symbology, string barcodeType, CodeGenerateRequest request)
    {
        var (format, options) = GetFormatAndOptions(symbology, barcodeType, request);

        var writer = new BarcodeWriterSvg
        {
            Format = format,
            Options = options,
            Renderer = new SvgRenderer()
        };

        var content = GetContentFor(request);
        return writer.Write(content).Content;
    }

    private static byte[] GeneratePng(string symbology, string barcodeType, CodeGenerateRequest request)
    {
        var (format, options) = GetFormatAndOptions(symbology, barcodeType, request);

        var writer = new BarcodeWriter<SKBitmap>
        {
            Format = format,
            Options = options,
            Renderer = new SKBitmapRenderer()
        };

        var content = GetContentFor(request);
        using var bitmap = writer.Write(content);

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Margin 0 removes ZXing's quiet zone, and PureBarcode suppresses the human-readable text
    /// under 1D codes, so every symbol fills its pixel box.
    /// </summary>
    private static (BarcodeFormat format, ZXing.Common.EncodingOptions options) GetFormatAndOptions(string symbology, string barcodeType, CodeGenerateRequest request)
    {
        BarcodeFormat format = BarcodeFormat.QR_CODE;
        var options = new ZXing.Common.EncodingOptions
        {
            Margin = 0,
            PureBarcode = true
        };

        // Converts millimetres to pixels at 300 dpi, never below minPx (32 px unless given). For
        // example, 25.4 mm gives 300 px, 10 mm gives 118 px, and 2 mm (24 px) is raised to 32.
        int PixelsFromMm(decimal mm, int minPx = 32) => (int)Math.Max(minPx, Math.Round((double)mm / 25.4 * 300.0));

        switch (symbology.ToLowerInvariant())
        {
            case "qr":
                format = BarcodeFormat.QR_CODE;
                var qrPx = PixelsFromMm(request.SizeMm);
                options.Width = qrPx;
                options.Height = qrPx;
                break;

            // Both spellings produce an ordinary QR_CODE pinned to version 1 with error correction
            // level L, not a separate Micro QR format.
            case "micro-qr":
            case "microqr":
                format = BarcodeFormat.QR_CODE;
                
                // Micro QR capacity check
                var microContent = GetContentFor(request);
                // Only the total character count is checked against 17. The 12-character default
                // content passes this check.
                if (microContent.Length > 17)
                {
                    throw new InvalidOperationException($"Micro QR content too long ({microContent.Length} chars). Maximum is 17 numeric or 10 alphanumeric characters.");
                }
                var microPx = PixelsFromMm(request.SizeMm);
                options.Width = microPx;
                options.Height = microPx;
                // Smallest symbol version with low error correction
                options.Hints[EncodeHintType.QR_VERSION] = 1;
                options.Hints[EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.L;
                break;

            case "datamatrix":
                format = BarcodeFormat.DATA_MATRIX;
                var dmPx = PixelsFromMm(request.SizeMm);
                options.Width = dmPx;
                options.Height = dmPx;
                break;

            // An unknown 1D type falls back to Code 128 inside Map1D, whereas an unknown symbology
            // is rejected by the default branch below.
            case "barcode":
                format = Map1D(barcodeType);
                // If XDimensionMm provided, compute Width ~ modules * px; width param ignored by some formats but keep size reasonable
                var px = request.XDimensionMm.HasValue ? PixelsFromMm(request.XDimensionMm.Value, minPx: 1) : 2; // default ~narrow bar
                var height = request.BarHeightMm.HasValue ? PixelsFromMm(request.BarHeightMm.Value) : PixelsFromMm(request.SizeMm);
                // Width is roughly 100 modules of the bar width. For example, 4 px gives 400,
                // while the default 2 px gives 200. Anything below 128 is raised to 128.
                options.Width = Math.Max(128, px * 100); // allow OneDimensional writer to scale; roughly ~ modules * X
                // When no bar height is given, the overall SizeMm decides the height instead, and
                // the result is never below 48 px.
                options.Height = Math.Max(48, height);
                break;

            default:
                throw new NotSupportedException($"Unsupported symbology: {symbology}");
        }

        return (format, options);
    }

    private static BarcodeFormat Map1D(string? type) => (type?.ToLowerInvariant()) switch
    {
        "code128" => BarcodeFormat.CODE_128,
        "code39" => BarcodeFormat.CODE_39,
        "ean13" => BarcodeFormat.EAN_13,
        "ean8" => BarcodeFormat.EAN_8,
        "upca" => BarcodeFormat.UPC_A,
        "upce" => BarcodeFormat.UPC_E,
        "itf" => BarcodeFormat.ITF,
        "codabar" => BarcodeFormat.CODABAR,
        "code93" => BarcodeFormat.CODE_93,
        _ => BarcodeFormat.CODE_128
    };

    /// <summary>
    /// Whitespace-only overrides are ignored. Otherwise RollingStockId is formatted with the N
    /// specifier, cut to its first 12 characters and uppercased, so the same id always yields the
    /// same content.
    /// </summary>
    private static string GetContentFor(CodeGenerateRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.ContentOverride))
            return request.ContentOverride!;
        // Default content: stable, human-readable token
        return $"{request.RollingStockId:N}".Substring(0, 12).ToUpperInvariant();
    }

    /// <summary>
    /// 25.4 mm is one inch, or 72 points. For example, 10 mm gives about 28.35 pt.
    /// </summary>
    internal static float MmToPoints(decimal mm) => (float)((double)mm / 25.4 * 72.0);
}
