namespace NorraTia.Application.Interfaces;

/// <summary>
/// A blob listed by <see cref="IStorageService.ListBlobsWithMetadataAsync"/> with its metadata.
/// </summary>
public class StorageBlobInfo
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTimeOffset? LastModified { get; set; }
    public IReadOnlyDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
}
