namespace NorraTia.Application.DTOs.Admin;

/// <summary>
/// An organization's photo and document storage against its quota.
/// </summary>
public class StorageUsageDto
{
    public long BytesUsed { get; set; }
    public long BytesLimit { get; set; }
    public int PhotoCount { get; set; }
    public int DocumentCount { get; set; }
}
