namespace NorraTia.Application.DTOs.Export;

/// <summary>
/// Outcome of an inventory CSV export: the file itself for a small export, or the id of the queued
/// job for a large one; QuotaExceeded when the plan does not allow exports.
/// </summary>
public class ExportInventoryToCsvResult
{
    public bool IsAsync { get; set; }
    public bool QuotaExceeded { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
    public byte[]? CsvBytes { get; set; }
    public Guid? JobId { get; set; }
}

/// <summary>
/// Outcome of a photo-metadata CSV export, shaped like <see cref="ExportInventoryToCsvResult"/>.
/// </summary>
public class ExportPhotoMetadataToCsvResult
{
    public bool IsAsync { get; set; }
    public bool QuotaExceeded { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
    public byte[]? CsvBytes { get; set; }
    public Guid? JobId { get; set; }
}
