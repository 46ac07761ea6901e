/*
 * Declares the request and data shapes for exporting rolling stock. The command carries
 * organization, format, optional filters and include flags. The result carries file bytes with
 * their metadata, or a notice that the format is unavailable. Flat row types describe exported
 * items and their valuations.
 */
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Enums;
using Syncfusion.XlsIO;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Command to export rolling stock inventory
/// </summary>
public class ExportRollingStockCommand : ICommand<Result<ExportResultDto>>
{
    public Guid OrganizationId { get; set; }
    public Guid? AssetId { get; set; }
    public ExportFormat Format { get; set; }
    public string? FilterByScale { get; set; }
    public string? FilterByManufacturer { get; set; }
    public string? FilterByStatus { get; set; }
    /// <summary>
    /// Both include flags default to true, so a request that omits them exports photos and
    /// valuations.
    /// </summary>
    public bool IncludePhotos { get; set; } = true;
    public bool IncludeValuations { get; set; } = true;
}

/// <summary>
/// DTO for export results
/// </summary>
public class ExportResultDto
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array rather than null, so Length can be read without a null check.
    /// </summary>
    public byte[] FileContent { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; } = string.Empty;
    public int RecordCount { get; set; }
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// Set when the requested export format is not available.
    /// </summary>
    public bool FeatureNotAvailable { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}

/// <summary>
/// DTO for rolling stock export
/// </summary>
public class RollingStockExportDto
{
    /// <summary>
    /// Id, Type, Scale and Condition are held as text in export rows, even though the create
    /// command validates Type and Condition as enums.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string ReportingMark { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public string? SubType { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public string? ServiceStatus { get; set; }
    /// <summary>
    /// Nullable money fields keep an unknown price distinct from a recorded zero.
    /// </summary>
    public decimal? PurchasePrice { get; set; }
    public string? Manufacturer { get; set; }
    public decimal? CurrentValue { get; set; }
    public string? Location { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string? PurchaseFrom { get; set; }
    public bool HasDcc { get; set; }
    public bool HasSound { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// DTO for valuation in export
/// </summary>
public class ValuationExportDto
{
    public DateTime Date { get; set; }
    /// <summary>
    /// Unlike the item's price fields, a valuation always carries a value.
    /// </summary>
    public decimal Value { get; set; }
    public string? Source { get; set; }
    public string? Notes { get; set; }
}
