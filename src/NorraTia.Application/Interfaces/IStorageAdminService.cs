using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for Azure Blob Storage administration and monitoring.
/// Storage monitoring dashboard.
/// </summary>
public interface IStorageAdminService
{
    /// <summary>
    /// Get list of all blob containers.
    /// </summary>
    Task<IReadOnlyList<ContainerInfo>> GetContainersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// List blobs in a container with optional prefix filter.
    /// </summary>
    Task<BlobListResult> ListBlobsAsync(
        string containerName,
        string? prefix = null,
        int maxResults = 50,
        string? continuationToken = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get detailed information about a specific blob.
    /// </summary>
    Task<BlobInfo?> GetBlobInfoAsync(string containerName, string blobName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a blob from storage.
    /// </summary>
    Task<bool> DeleteBlobAsync(string containerName, string blobName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get aggregate storage statistics.
    /// </summary>
    Task<StorageAdminStats> GetStorageStatsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Find orphaned blobs not referenced in database.
    /// </summary>
    Task<IReadOnlyList<OrphanBlobInfo>> FindOrphanBlobsAsync(
        string containerName,
        int maxResults = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete multiple blobs in batch.
    /// </summary>
    Task<int> DeleteOrphanBlobsAsync(IEnumerable<string> blobUrls, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if storage is configured and available.
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// A storage container with its blob count and total size.
/// </summary>
public class ContainerInfo
{
    public string Name { get; set; } = string.Empty;
    public string PublicAccess { get; set; } = string.Empty;
    public DateTimeOffset? LastModified { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
    public long BlobCount { get; set; }
    public long SizeBytes { get; set; }
}

/// <summary>
/// A blob with its properties and metadata.
/// </summary>
public class BlobInfo
{
    public string Name { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTimeOffset? CreatedOn { get; set; }
    public DateTimeOffset? LastModified { get; set; }
    public string? ETag { get; set; }
    public string? AccessTier { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
    public string? Url { get; set; }
}

/// <summary>
/// A page of blobs; ContinuationToken is set when more may follow.
/// </summary>
public class BlobListResult
{
    public List<BlobInfo> Blobs { get; set; } = new();
    public string? ContinuationToken { get; set; }
}
