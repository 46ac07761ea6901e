using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PhotoImport;

/// <summary>
/// Imports photographed equipment into an organization's inventory: each photo becomes a rolling
/// stock record with its photo attached.
/// </summary>
public class ImportInventoryCommand : ICommand<ImportInventoryResult>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public List<PhotoImportItem> Photos { get; set; } = new();
}

/// <summary>
/// One photo to import, with what was detected on it.
/// </summary>
public class PhotoImportItem
{
    public string FileName { get; set; } = string.Empty;
    public string Base64Data { get; set; } = string.Empty;
    public string? PerceptualHash { get; set; }
    public string? DetectedReportingMark { get; set; }
    public string? DetectedRoadNumber { get; set; }
    public string? DetectedScale { get; set; }
}

public class ImportInventoryResult
{
    public bool Success { get; set; }
    public int ImportedCount { get; set; }
    public int SkippedCount { get; set; }
    public List<string> Errors { get; set; } = new();

    public static ImportInventoryResult Failed(string error) => new() { Success = false, Errors = new() { error } };
}
