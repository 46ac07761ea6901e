using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request to render a barcode or 2D matrix.
/// </summary>
public sealed class CodeGenerateRequest
{
    /// <summary>
    /// Required does not reject Guid.Empty, because a non-nullable Guid always has a value.
    /// </summary>
    [Required]
    public Guid RollingStockId { get; set; }

    /// <summary>Code128 | Code39 | Code93 | QR | DataMatrix | IATA2of5.</summary>
    public string? BarcodeType { get; set; }

    /// <summary>One of qr / datamatrix / code128 / code39. Defaults to qr.</summary>
    [Required]
    public string Symbology { get; set; } = "qr";

    /// <summary>Override what gets encoded; if blank, uses ReportingMark+Number.</summary>
    public string? ContentOverride { get; set; }

    /// <summary>Print size in millimeters (legacy single-size API). Default 12mm.</summary>
    public decimal SizeMm { get; set; } = 12m;

    /// <summary>Optional explicit X-dimension in mm. Defaults to symbology MinXDimensionMm.</summary>
    public decimal? XDimensionMm { get; set; }

    /// <summary>Optional explicit barcode height in mm.</summary>
    public decimal? BarHeightMm { get; set; }

    /// <summary>Whether the generated code is publicly accessible.</summary>
    public bool IsPublic { get; set; }

    /// <summary>Also return an SVG inline in the result.</summary>
    public bool ReturnSvg { get; set; } = true;

    /// <summary>Also return a PNG inline in the result.</summary>
    public bool ReturnPng { get; set; } = true;

    /// <summary>
    /// Captions and logo settings are never null by default, so callers can read their flags
    /// without checks.
    /// </summary>
    public CaptionOptions Captions { get; set; } = new();
    public LogoOptions Logo { get; set; } = new();
}

public sealed class CodeGenerateResult
{
    /// <summary>
    /// Success starts true, so a failure path must set it to false explicitly.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public string? SvgContent { get; set; }
    public byte[]? PngBytes { get; set; }
}
