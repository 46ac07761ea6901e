using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Enums;

/// <summary>
/// Represents the processing state of an ingested document or asset,
/// tracking its lifecycle from upload through parsing and archival.
/// </summary>
public enum DocumentStatus
{
    /// <summary>
    /// File has been successfully uploaded but parsing or categorization has not yet begun.
    /// </summary>
    [Display(Name = "Uploaded")]
    Uploaded = 0,

    /// <summary>
    /// File is currently undergoing text extraction (OCR) or format metadata extraction.
    /// </summary>
    [Display(Name = "Processing")]
    Processing = 1,

    /// <summary>
    /// Parsing, OCR, and metadata extraction have completed successfully.
    /// </summary>
    [Display(Name = "Processed")]
    Processed = 2,

    /// <summary>
    /// Parsing failed due to malformed syntax, unreadable image quality, or unsupported file encoding.
    /// </summary>
    [Display(Name = "Failed")]
    Failed = 3,

    /// <summary>
    /// File has been deactivated/archived and is no longer shown in standard ledger view.
    /// </summary>
    [Display(Name = "Archived")]
    Archived = 4
}
