namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Basic metadata read from an uploaded asset's content.
/// </summary>
public class AssetMetadata
{
    public long FileSizeBytes { get; set; }
    public string? MimeType { get; set; }
}
