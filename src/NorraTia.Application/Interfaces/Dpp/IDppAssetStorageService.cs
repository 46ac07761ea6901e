using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Asset storage service for managing marketing assets in blob storage.
/// </summary>
public interface IDppAssetStorageService
{
    // ============================================================================
    // UPLOAD OPERATIONS
    // ============================================================================

    /// <summary>
    /// Upload an asset from a stream.
    /// </summary>
    Task<DppAsset> UploadAsync(
        Stream content,
        string fileName,
        DppAssetType assetType,
        Guid organizationId,
        DppAssetCategory category = DppAssetCategory.General,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Upload an asset from a URL (fetch and store).
    /// </summary>
    Task<DppAsset> UploadFromUrlAsync(
        string url,
        DppAssetType assetType,
        Guid organizationId,
        DppAssetCategory category = DppAssetCategory.General,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Upload an asset from base64 encoded data.
    /// </summary>
    Task<DppAsset> UploadFromBase64Async(
        string base64Content,
        string fileName,
        DppAssetType assetType,
        Guid organizationId,
        DppAssetCategory category = DppAssetCategory.General,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // DOWNLOAD OPERATIONS
    // ============================================================================

    /// <summary>
    /// Download asset content as a stream.
    /// </summary>
    Task<Stream> DownloadAsync(Guid assetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Download asset content as bytes.
    /// </summary>
    Task<byte[]> DownloadBytesAsync(Guid assetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a public or signed URL for an asset.
    /// </summary>
    Task<string> GetPublicUrlAsync(
        Guid assetId,
        TimeSpan? expiry = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a thumbnail URL for an image asset.
    /// </summary>
    Task<string> GetThumbnailUrlAsync(
        Guid assetId,
        int width,
        int height,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // COPY AND MOVE OPERATIONS
    // ============================================================================

    /// <summary>
    /// Copy an asset to a new location.
    /// </summary>
    Task<DppAsset> CopyAsync(
        Guid assetId,
        Guid? targetFolderId,
        string? newName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Move an asset to a new folder.
    /// </summary>
    Task<DppAsset> MoveAsync(
        Guid assetId,
        Guid targetFolderId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete an asset.
    /// </summary>
    Task DeleteAsync(Guid assetId, CancellationToken cancellationToken = default);

    // ============================================================================
    // METADATA OPERATIONS
    // ============================================================================

    /// <summary>
    /// Extract metadata from an asset (dimensions, format, color profile).
    /// </summary>
    Task<AssetMetadata> ExtractMetadataAsync(
        Guid assetId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Extract metadata from file content directly.
    /// </summary>
    Task<AssetMetadata> ExtractMetadataFromStreamAsync(
        Stream content,
        string fileName,
        DppAssetType assetType,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // FOLDER OPERATIONS
    // ============================================================================

    /// <summary>
    /// Create a folder.
    /// </summary>
    Task<DppAssetFolder> CreateFolderAsync(
        Guid organizationId,
        string name,
        Guid? parentFolderId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rename a folder.
    /// </summary>
    Task<DppAssetFolder> RenameFolderAsync(
        Guid folderId,
        string newName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a folder and optionally its contents.
    /// </summary>
    Task DeleteFolderAsync(
        Guid folderId,
        bool deleteContents = false,
        CancellationToken cancellationToken = default);

    // ============================================================================
    // QUERY OPERATIONS
    // ============================================================================

    /// <summary>
    /// Get an asset by ID.
    /// </summary>
    Task<DppAsset?> GetAssetAsync(Guid assetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assets in an organization.
    /// </summary>
    Task<List<DppAsset>> GetAssetsAsync(
        Guid organizationId,
        Guid? folderId = null,
        DppAssetType? assetType = null,
        DppAssetCategory? category = null,
        string? searchTerm = null,
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get folders in an organization.
    /// </summary>
    Task<List<DppAssetFolder>> GetFoldersAsync(
        Guid organizationId,
        Guid? parentFolderId = null,
        CancellationToken cancellationToken = default);
}
