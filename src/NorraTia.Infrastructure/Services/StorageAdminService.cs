/*
 * Administers Azure Blob Storage for an admin surface. It checks that the account answers, lists
 * containers with counted stats, pages through blobs, reads or deletes single blobs, and finds and
 * removes blobs that no photo record points to. Storage and database failures are caught inside
 * each method, logged, and turned into a fallback result (false, null, zero totals, or whatever
 * was gathered so far) rather than thrown. FindOrphanBlobsAsync matches blob names against Photo
 * URLs read through the database context. DeleteOrphanBlobsAsync turns those URLs back into
 * container and blob names and deletes each one through DeleteBlobAsync. Count and size figures
 * come from walking blob listings with fixed caps, so they can undercount large containers.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using BlobInfo = NorraTia.Application.Interfaces.BlobInfo;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Azure Blob Storage admin service for container/blob management.
/// </summary>
public class StorageAdminService : IStorageAdminService
{
    private readonly BlobServiceClient _blobServiceClient;
    /// <summary>
    /// Only FindOrphanBlobsAsync uses the database context, to read Photo URLs.
    /// </summary>
    private readonly NorraTia.Application.Common.IApplicationDbContext _dbContext;
    private readonly ILogger<StorageAdminService> _logger;

    public StorageAdminService(
        BlobServiceClient blobServiceClient,
        NorraTia.Application.Common.IApplicationDbContext dbContext,
        ILogger<StorageAdminService> logger)
    {
        _blobServiceClient = blobServiceClient;
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Try to list a container to verify connection
            var containers = _blobServiceClient.GetBlobContainersAsync(cancellationToken: cancellationToken);
            // The loop returns on its first item. Starting the enumeration is enough to prove the
            // service answered, because fetching the first page sends the request.
            await foreach (var _ in containers)
            {
                return true; // At least one container exists
            }
            return true; // Connection works but no containers
        }
        catch (Exception ex)
        {
            // Any failure yields false instead of propagating, including auth or network errors
            // and cancellation.
            _logger.LogWarning(ex, "Storage service not available");
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ContainerInfo>> GetContainersAsync(CancellationToken cancellationToken = default)
    {
        var containers = new List<ContainerInfo>();

        try
        {
            // The Metadata trait is requested so container.Properties.Metadata is filled for the
            // ContainerInfo below; without it the service leaves metadata out.
            await foreach (var container in _blobServiceClient.GetBlobContainersAsync(
                Azure.Storage.Blobs.Models.BlobContainerTraits.Metadata,
                cancellationToken: cancellationToken))
            {
                // Get container stats
                long blobCount = 0;
                long sizeBytes = 0;

                var containerClient = _blobServiceClient.GetBlobContainerClient(container.Name);
                // There is no server-side aggregate, so each container's blobs are walked one by
                // one to total the count and ContentLength.
                await foreach (var blob in containerClient.GetBlobsAsync(cancellationToken: cancellationToken))
                {
                    blobCount++;
                    sizeBytes += blob.Properties.ContentLength ?? 0;

                    // The scan stops at 10,000 blobs per container. A container holding 25,000
                    // blobs reports BlobCount 10,000 and only the bytes of those first 10,000.
                    if (blobCount >= 10000)
                        break;
                }

                containers.Add(new ContainerInfo
                {
                    Name = container.Name,
                    PublicAccess = container.Properties.PublicAccess?.ToString() ?? "None",
                    LastModified = container.Properties.LastModified,
                    Metadata = container.Properties.Metadata?.ToDictionary(k => k.Key, v => v.Value)
                        ?? new Dictionary<string, string>(),
                    BlobCount = blobCount,
                    SizeBytes = sizeBytes
                });
            }

            _logger.LogInformation("Retrieved {Count} containers from storage", containers.Count);
        }
        catch (Exception ex)
        {
            // Containers collected before the failure are still returned, so an error part-way
            // through gives a partial list.
            _logger.LogError(ex, "Failed to get containers from storage");
        }

        return containers;
    }

    /// <inheritdoc />
    public async Task<BlobListResult> ListBlobsAsync(
        string containerName,
        string? prefix = null,
        int maxResults = 50,
        string? continuationToken = null,
        CancellationToken cancellationToken = default)
    {
        var blobs = new List<BlobInfo>();
        string? nextToken = null;

        try
        {
            // Creating the container client sends no request. A missing container only fails
            // during enumeration, where the catch turns it into an empty result.
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);

            // List blobs with prefix filter
            await foreach (var page in containerClient.GetBlobsAsync(
                BlobTraits.Metadata,
                prefix: prefix,
                cancellationToken: cancellationToken).AsPages(continuationToken, maxResults > 0 ? maxResults : null))
            {
            // The caller's continuation token resumes the listing where the last call stopped.
            // maxResults is passed as the page size hint, or null when it is not positive, which
            // leaves the size to the service.
            foreach (var blob in page.Values)
            {
                // When maxResults is zero or negative, this is true at once, so no blob is added.
                if (blobs.Count >= maxResults)
                    break;

                blobs.Add(new BlobInfo
                {
                    Name = blob.Name,
                    ContainerName = containerName,
                    ContentType = blob.Properties.ContentType ?? "application/octet-stream",
                    SizeBytes = blob.Properties.ContentLength ?? 0,
                    CreatedOn = blob.Properties.CreatedOn,
                    LastModified = blob.Properties.LastModified,
                    ETag = blob.Properties.ETag?.ToString(),
                    AccessTier = blob.Properties.AccessTier?.ToString() ?? "Unknown",
                    Metadata = blob.Metadata?.ToDictionary(k => k.Key, v => v.Value)
                        ?? new Dictionary<string, string>(),
                    Url = containerClient.GetBlobClient(blob.Name).Uri.ToString()
                });
            }
                // Only one page is read per call. With positive maxResults, that page's token is
                // handed back: 120 blobs at 50 per call give 50, 50, then 20 with no token.
                // Otherwise the caller's own token is returned unchanged.
                nextToken = maxResults > 0 ? page.ContinuationToken : continuationToken;
                break;
            }

            _logger.LogInformation("Listed {Count} blobs in container {Container}", blobs.Count, containerName);
        }
        catch (Exception ex)
        {
            // On failure, the blobs gathered before the error are returned with no continuation
            // token.
            _logger.LogError(ex, "Failed to list blobs in container {Container}", containerName);
        }

        // The last page carries an empty token, which becomes null here, so null alone signals the
        // end of the listing.
        return new BlobListResult
        {
            Blobs = blobs,
            ContinuationToken = string.IsNullOrEmpty(nextToken) ? null : nextToken
        };
    }

    /// <inheritdoc />
    public async Task<BlobInfo?> GetBlobInfoAsync(
        string containerName,
        string blobName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(blobName);

            // For a missing blob the SDK throws RequestFailedException. The catch turns that into
            // null, so null covers both "not found" and any other failure.
            var properties = await blobClient.GetPropertiesAsync(cancellationToken: cancellationToken);

            var info = new BlobInfo
            {
                Name = blobName,
                ContainerName = containerName,
                ContentType = properties.Value.ContentType,
                SizeBytes = properties.Value.ContentLength,
                CreatedOn = properties.Value.CreatedOn,
                LastModified = properties.Value.LastModified,
                ETag = properties.Value.ETag.ToString(),
                AccessTier = properties.Value.AccessTier
            };

            // Metadata is copied into a new dictionary, so BlobInfo does not hold the response's
            // collection.
            info.Metadata = properties.Value.Metadata?.ToDictionary(k => k.Key, v => v.Value)
                    ?? new Dictionary<string, string>();
            info.Url = blobClient.Uri.ToString();

            return info;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get blob info for {Container}/{Blob}", containerName, blobName);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> DeleteBlobAsync(
        string containerName,
        string blobName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(blobName);

            // DeleteIfExistsAsync returns false for an absent blob instead of throwing. With
            // DeleteSnapshotsOption.None, the service refuses to delete a blob that has snapshots,
            // and the catch reports that as false.
            var response = await blobClient.DeleteIfExistsAsync(
                DeleteSnapshotsOption.None,
                cancellationToken: cancellationToken);

            _logger.LogInformation("Deleted blob {Container}/{Blob}: {Success}", containerName, blobName, response.Value);
            // The result is true only when a blob was actually removed.
            return response.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete blob {Container}/{Blob}", containerName, blobName);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<StorageAdminStats> GetStorageStatsAsync(CancellationToken cancellationToken = default)
    {
        // Container names are unique within an account, so each key is written once.
        var sizeByContainer = new Dictionary<string, long>();
        var blobsByContainer = new Dictionary<string, long>();
        long totalSize = 0;
        long totalBlobs = 0;
        int containerCount = 0;

        try
        {
            await foreach (var container in _blobServiceClient.GetBlobContainersAsync(
                cancellationToken: cancellationToken))
            {
                // The count is raised before the container's blobs are scanned. If that scan
                // fails, TotalContainers can be one higher than the number of dictionary entries.
                containerCount++;
                var containerClient = _blobServiceClient.GetBlobContainerClient(container.Name);
                long containerSize = 0;
                long containerBlobs = 0;

                // Calculate total size (this is expensive for large containers)
                await foreach (var blob in containerClient.GetBlobsAsync(cancellationToken: cancellationToken))
                {
                    containerBlobs++;
                    containerSize += blob.Properties.ContentLength ?? 0;

                    // Limit scanning to prevent timeout on large containers
                    if (containerBlobs >= 50000)
                        break;
                }

                // The per-container cap here is 50,000, unlike the 10,000 in GetContainersAsync,
                // so the two methods can report different figures for the same container.
                sizeByContainer[container.Name] = containerSize;
                blobsByContainer[container.Name] = containerBlobs;
                totalSize += containerSize;
                totalBlobs += containerBlobs;
            }

            _logger.LogInformation("Storage stats: {Containers} containers, {Blobs} blobs, {Size} bytes",
                containerCount, totalBlobs, totalSize);
        }
        catch (Exception ex)
        {
            // Totals gathered before the failure are still returned.
            _logger.LogError(ex, "Failed to get storage stats");
        }

        return new StorageAdminStats
        {
            TotalContainers = containerCount,
            TotalBlobs = totalBlobs,
            TotalSizeBytes = totalSize,
            SizeByContainer = sizeByContainer,
            BlobsByContainer = blobsByContainer
        };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OrphanBlobInfo>> FindOrphanBlobsAsync(
        string containerName,
        int maxResults = 100,
        CancellationToken cancellationToken = default)
    {
        var orphans = new List<OrphanBlobInfo>();

        try
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);

            // Get all referenced blob URLs from database
            var referencedUrls = await _dbContext.Photos
                .Where(p => p.Url != null)
                .Select(p => p.Url!)
                .ToListAsync(cancellationToken);

            // Each blob is then tested against every URL by substring, ignoring case and ignoring
            // which container the URL names. A blob counts as referenced when its name appears
            // anywhere in any photo URL; a.jpg is kept if some URL ends in banana.jpg. Cost grows
            // with blobs times photos.
            var photoUrlSet = new HashSet<string>(referencedUrls, StringComparer.OrdinalIgnoreCase);

            // count tracks every blob scanned, orphan or not. The default maxResults of 100 scans
            // at most 1,000 blobs, and maxResults 0 scans none.
            int count = 0;
            await foreach (var blob in containerClient.GetBlobsAsync(cancellationToken: cancellationToken))
            {
                if (count >= maxResults * 10) // Scan more to find orphans
                    break;

                // The URL is built from this container client, so DeleteOrphanBlobsAsync can parse
                // it back into container and blob names.
                var blobUrl = containerClient.GetBlobClient(blob.Name).Uri.ToString();

                // Check if blob is referenced
                if (!photoUrlSet.Any(url => url.Contains(blob.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    orphans.Add(new OrphanBlobInfo
                    {
                        BlobUrl = blobUrl,
                        ContainerName = containerName,
                        BlobName = blob.Name,
                        SizeBytes = blob.Properties.ContentLength ?? 0,
                        LastModified = blob.Properties.LastModified,
                        ContentType = blob.Properties.ContentType ?? "unknown"
                    });

                    // The list is also capped at maxResults orphans, whichever limit is reached
                    // first.
                    if (orphans.Count >= maxResults)
                        break;
                }

                count++;
            }

            _logger.LogInformation("Found {Count} orphan blobs in {Container}", orphans.Count, containerName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to find orphan blobs in {Container}", containerName);
        }

        return orphans;
    }

    /// <inheritdoc />
    public async Task<int> DeleteOrphanBlobsAsync(
        IEnumerable<string> blobUrls,
        CancellationToken cancellationToken = default)
    {
        int deletedCount = 0;

        foreach (var blobUrl in blobUrls)
        {
            try
            {
                // Parse container and blob name from URL
                var uri = new Uri(blobUrl);
                // The path is unescaped, then split once at the first slash after the leading one.
                // For example, /photos/users/a.jpg gives container photos and blob users/a.jpg.
                // The host is not read, so the delete always goes to this service's own account.
                var segments = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Split('/', 2);

                // A URL whose path has no blob part is skipped without logging or counting.
                if (segments.Length < 2)
                    continue;

                var containerName = segments[0];
                var blobName = segments[1];

                // DeleteBlobAsync catches its own errors, so this catch mostly sees URLs that fail
                // to parse. A cancelled token makes each remaining delete return false rather than
                // ending the loop.
                if (await DeleteBlobAsync(containerName, blobName, cancellationToken))
                    deletedCount++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete orphan blob {Url}", blobUrl);
            }
        }

        _logger.LogInformation("Deleted {Count} orphan blobs", deletedCount);
        // Only blobs actually removed are counted; absent blobs and skipped URLs are not.
        return deletedCount;
    }
}
