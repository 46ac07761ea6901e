namespace NorraTia.Application.Services;

/// <summary>
/// A file attached to a wire, as uploaded.
/// </summary>
public class WireMediaUpload
{
    public byte[] Data { get; set; } = [];
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public WireMediaType MediaType { get; set; }
}
