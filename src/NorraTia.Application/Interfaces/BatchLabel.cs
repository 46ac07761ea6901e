using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request to render a batch of barcodes/QR codes into a print-ready PDF layout.
/// </summary>
public sealed class BatchPdfRequest
{
    [Required]
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Defaults to an empty list, which Required still accepts, so an empty batch passes
    /// validation.
    /// </summary>
    [Required]
    public IReadOnlyList<Guid> RollingStockIds { get; set; } = Array.Empty<Guid>();

    /// <summary>One of qr / datamatrix / code128 / code39.</summary>
    [Required]
    public string Symbology { get; set; } = "qr";

    /// <summary>
    /// The default template describes a Letter sheet with 3 columns by 10 rows, which is 30 labels
    /// per page.
    /// </summary>
    [Required]
    public LabelTemplateSpec Template { get; set; } = new();

    /// <summary>Print size in millimeters. Default 12mm.</summary>
    public decimal SizeMm { get; set; } = 12m;
    public decimal? XDimensionMm { get; set; }
    public decimal? BarHeightMm { get; set; }

    public CaptionOptions Captions { get; set; } = new();
    public LogoOptions Logo { get; set; } = new();

    public string? BarcodeType { get; set; }

    /// <summary>
    /// Additional millimeters to nudge every label's X-position. Helps users
    /// calibrate non-standard stickers (e.g., a one-off label feed where the printer's
    /// sensor offset differs from Avery-style defaults). Always-on, applies uniformly
    /// to every cell in the rendered page.
    /// </summary>
    public decimal OffsetXmm { get; set; }

    /// <summary>Additional millimeters to nudge every label's Y-position. See <see cref="OffsetXmm"/>.</summary>
    public decimal OffsetYmm { get; set; }
}

public sealed class CaptionOptions
{
    /// <summary>
    /// Captions stay off unless Show is set, whatever the other flags say.
    /// </summary>
    public bool Show { get; set; } = false;
    public bool ShowReportingMarkAndNumber { get; set; } = true;
    public bool ShowShortName { get; set; } = false;
    /// <summary>
    /// Short names are capped at this many characters when shown.
    /// </summary>
    public int MaxNameChars { get; set; } = 18;
}

public sealed class LogoOptions
{
    /// <summary>default | none | custom</summary>
    public string Mode { get; set; } = "default";

    /// <summary>If Mode == "custom", the Azure Blob URL to draw in the center of the QR code.</summary>
    public string? BlobUrl { get; set; }
}

public sealed class LabelTemplateSpec
{
    [Required]
    public string PageSize { get; set; } = "Letter";

    /// <summary>
    /// 12.7 mm is half an inch, which matches the inch-based template defaults below.
    /// </summary>
    public decimal MarginTopMm { get; set; } = 12.7m;
    public decimal MarginLeftMm { get; set; } = 12.7m;

    /// <summary>
    /// 66.675 mm is 2.625 inches and 25.4 mm is 1 inch.
    /// </summary>
    [Required]
    public decimal LabelWidthMm { get; set; } = 66.675m;

    [Required]
    public decimal LabelHeightMm { get; set; } = 25.4m;

    [Required]
    public int Columns { get; set; } = 3;

    [Required]
    public int Rows { get; set; } = 10;

    /// <summary>
    /// The horizontal pitch is the label width plus a gap: 69.85 - 66.675 = 3.175 mm. Vertical
    /// pitch equals label height, so rows have no gap.
    /// </summary>
    public decimal HorizontalPitchMm { get; set; } = 69.85m;
    public decimal VerticalPitchMm { get; set; } = 25.4m;
}
