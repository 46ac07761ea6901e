using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Import;

/// <summary>
/// Command to import rolling stock items from CSV file.
/// </summary>
public class ImportCsvCommand : ICommand<Result<ImportCsvResult>>
{
    /// <summary>
    /// File stream containing CSV data.
    /// </summary>
    public required Stream FileStream { get; set; }

    /// <summary>
    /// Original filename.
    /// </summary>
    public required string FileName { get; set; }

    /// <summary>
    /// Organization ID for tenant scoping.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// User ID performing the import.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// If true, only preview/validate without saving to database.
    /// </summary>
    public bool PreviewOnly { get; set; } = true;

    /// <summary>
    /// How to handle duplicate items.
    /// </summary>
    public DuplicateHandling DuplicateHandling { get; set; }

    /// <summary>
    /// CSV delimiter character (default: comma).
    /// </summary>
    public char Delimiter { get; set; } = ',';

    /// <summary>
    /// Whether first row is a header.
    /// </summary>
    public bool HasHeaderRow { get; set; } = true;

    /// <summary>
    /// Optional column mappings for custom CSV formats.
    /// Key = CSV column name, Value = importer field name.
    /// </summary>
    public Dictionary<string, string>? ColumnMappings { get; set; }
}

/// <summary>
/// Result of CSV import operation.
/// </summary>
public class ImportCsvResult
{
    /// <summary>
    /// Whether the operation succeeded overall.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if operation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Information about the parsed file.
    /// </summary>
    public CsvFileInfo FileInfo { get; set; } = null!;

    /// <summary>
    /// Column names detected in the CSV file.
    /// </summary>
    public List<string> DetectedColumns { get; set; } = new();

    /// <summary>
    /// Suggested mappings from CSV columns to importer fields.
    /// </summary>
    public Dictionary<string, CsvColumnMapping> ColumnMappingSuggestions { get; set; } = new();

    /// <summary>
    /// Items that would be created (if preview) or were created.
    /// </summary>
    public List<CsvImportItem> Items { get; set; } = new();

    /// <summary>
    /// Number of items that would be created/were created.
    /// </summary>
    public int CreateCount { get; set; }

    /// <summary>
    /// Number of items that would be updated/were updated.
    /// </summary>
    public int UpdateCount { get; set; }

    /// <summary>
    /// Number of items skipped.
    /// </summary>
    public int SkipCount { get; set; }

    /// <summary>
    /// Number of items with errors.
    /// </summary>
    public int ErrorCount { get; set; }

    /// <summary>
    /// Total rows processed.
    /// </summary>
    public int TotalRows { get; set; }

    /// <summary>
    /// Validation errors and warnings.
    /// </summary>
    public List<CsvValidationError> ValidationErrors { get; set; } = new();

    /// <summary>
    /// Warnings that don't prevent import but should be noted.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Information about the CSV file.
/// </summary>
public class CsvFileInfo
{
    /// <summary>
    /// Original filename.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// File size in bytes.
    /// </summary>
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// Number of data rows (excluding header).
    /// </summary>
    public int RowCount { get; set; }

    /// <summary>
    /// Number of columns detected.
    /// </summary>
    public int ColumnCount { get; set; }

    /// <summary>
    /// Delimiter character detected.
    /// </summary>
    public char DetectedDelimiter { get; set; }

    /// <summary>
    /// When the file was parsed.
    /// </summary>
    public DateTime? ParsedAt { get; set; }
}

/// <summary>
/// Mapping suggestion for a CSV column.
/// </summary>
public class CsvColumnMapping
{
    /// <summary>
    /// Original CSV column name.
    /// </summary>
    public string CsvColumn { get; set; } = string.Empty;

    /// <summary>
    /// Suggested property name in RollingStockItem.
    /// </summary>
    public string? SuggestedProperty { get; set; }

    /// <summary>
    /// How confident is the suggestion (0-100).
    /// </summary>
    public int Confidence { get; set; }

    /// <summary>
    /// Whether this column is required for import.
    /// </summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Whether the column has been mapped.
    /// </summary>
    public bool IsMapped { get; set; }

    /// <summary>
    /// Sample values from this column.
    /// </summary>
    public List<string> SampleValues { get; set; } = new();
}

/// <summary>
/// Represents a single row/item from CSV import.
/// </summary>
public class CsvImportItem
{
    /// <summary>
    /// Row number in the CSV file (1-based).
    /// </summary>
    public int RowNumber { get; set; }

    /// <summary>
    /// Item name (required).
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Item type (required) - raw value from CSV.
    /// </summary>
    public string? TypeRaw { get; set; }

    /// <summary>
    /// Item type (required) - parsed (defaults to Unknown if parse fails).
    /// </summary>
    public RollingStockType Type { get; set; } = RollingStockType.Unknown;

    /// <summary>
    /// Reporting mark (optional).
    /// </summary>
    public string? ReportingMark { get; set; }

    /// <summary>
    /// Road number (optional).
    /// </summary>
    public string? RoadNumber { get; set; }

    /// <summary>
    /// Road name (optional).
    /// </summary>
    public string? RoadName { get; set; }

    /// <summary>
    /// Scale (optional).
    /// </summary>
    public string? Scale { get; set; }

    /// <summary>
    /// Era (optional).
    /// </summary>
    public string? Era { get; set; }

    /// <summary>
    /// Manufacturer (optional).
    /// </summary>
    public string? Manufacturer { get; set; }

    /// <summary>
    /// Model number (optional).
    /// </summary>
    public string? ModelNumber { get; set; }

    /// <summary>
    /// Serial number (optional).
    /// </summary>
    public string? SerialNumber { get; set; }

    /// <summary>
    /// Purchase price (optional).
    /// </summary>
    public decimal? PurchasePrice { get; set; }

    /// <summary>
    /// Purchase date (optional).
    /// </summary>
    public DateTime? PurchaseDate { get; set; }

    /// <summary>
    /// Purchased from (optional).
    /// </summary>
    public string? PurchasedFrom { get; set; }

    /// <summary>
    /// Current value (optional).
    /// </summary>
    public decimal? CurrentValue { get; set; }

    /// <summary>
    /// Condition (optional).
    /// </summary>
    public string? Condition { get; set; }

    /// <summary>
    /// Location (optional).
    /// </summary>
    public string? Location { get; set; }

    /// <summary>
    /// Notes (optional).
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// DCC address (optional).
    /// </summary>
    public string? DccAddress { get; set; }

    /// <summary>
    /// Decoder type (optional).
    /// </summary>
    public string? DecoderType { get; set; }

    /// <summary>
    /// Validation/import status.
    /// </summary>
    public CsvItemStatus Status { get; set; }

    /// <summary>
    /// Validation errors for this item.
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// ID of existing item if this is an update.
    /// </summary>
    public Guid? ExistingItemId { get; set; }

    /// <summary>
    /// ID of imported item (after save).
    /// </summary>
    public Guid? ImportedItemId { get; set; }
}

/// <summary>
/// Validation error for CSV import.
/// </summary>
public class CsvValidationError
{
    /// <summary>
    /// Row number (1-based).
    /// </summary>
    public int RowNumber { get; set; }

    /// <summary>
    /// Column name where error occurred.
    /// </summary>
    public string? ColumnName { get; set; }

    /// <summary>
    /// Field name being validated.
    /// </summary>
    public string? FieldName { get; set; }

    /// <summary>
    /// The value that failed validation.
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Error message.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Error severity.
    /// </summary>
    public CsvValidationSeverity Severity { get; set; } = CsvValidationSeverity.Error;
}
