namespace NorraTia.Application.Interfaces;

/// <summary>
/// Storage usage statistics for an organization.
/// </summary>
public class StorageStatistics
{
    public Guid OrganizationId { get; set; }
    public int TotalPhotos { get; set; }
    /// <summary>
    /// Held as long because byte totals across many photos can exceed the range of int.
    /// </summary>
    public long TotalSizeBytes { get; set; }
    public Dictionary<string, long> SizeByCategory { get; set; } = new();
    /// <summary>
    /// Null when the organization has no upload recorded.
    /// </summary>
    public DateTime? LastUploadDate { get; set; }
}
