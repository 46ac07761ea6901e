using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Members use two kinds of address: fileUrl for existing blobs, and blobPath or folder for new
    /// ones. GetPublicUrl turns a path into a URL. Some members return Result wrappers and others
    /// return plain values, so error handling differs from member to member. overwrite defaults to
    /// true on both path-based uploads, so a blob already at that path is replaced unless the
    /// caller opts out. UploadPhotoAsync, DeletePhotoAsync, TryDownloadFileAsync and
    /// GetStorageStatisticsAsync take no CancellationToken.
    /// </summary>
    public interface IStorageService
    {
        // Legacy methods (maintained for backward compatibility)
        Task<string> UploadFileAsync(Stream fileStream, string fileName, string contentType, CancellationToken cancellationToken = default);
        /// <summary>
        /// This byte-array overload matches the stream overload, and both return a plain string
        /// rather than a Result.
        /// </summary>
        Task<string> UploadFileAsync(byte[] fileData, string fileName, string contentType, CancellationToken cancellationToken = default);

        /// <summary>
        /// Upload file data to a specific folder within a container.
        /// </summary>
        /// <param name="fileData">The file bytes to upload</param>
        /// <param name="fileName">Original filename (used to determine content type)</param>
        /// <param name="contentType">MIME type of the file</param>
        /// <param name="folder">Storage folder/prefix (e.g., "layout-thumbnails")</param>
        /// <param name="generateThumbnail">Whether to generate a thumbnail (for images)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Upload result with file URI and metadata</returns>
        Task<Result<StorageUploadResult>> UploadFileAsync(
            byte[] fileData,
            string fileName,
            string contentType,
            string folder,
            bool generateThumbnail = true,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Upload file data to a specific blob path within a container.
        /// </summary>
        Task<Result<StorageUploadResult>> UploadFileToPathAsync(
            byte[] fileData,
            string blobPath,
            string contentType,
            string? containerName = null,
            CancellationToken cancellationToken = default,
            bool overwrite = true);

        /// <summary>
        /// Returns a non-nullable Stream. TryDownloadFileAsync is the variant documented to return
        /// null when the file is missing.
        /// </summary>
        Task<Stream> DownloadFileAsync(string fileUrl, CancellationToken cancellationToken = default);
        /// <summary>
        /// Deletes by URL. DeleteFolderAsync is the prefix-wide variant and returns a count instead
        /// of a bool.
        /// </summary>
        Task<bool> DeleteFileAsync(string fileUrl, CancellationToken cancellationToken = default);
        /// <summary>
        /// Expiry here is a TimeSpan, whereas GetSignedUrl takes whole hours as an int and is
        /// synchronous. A 90-minute link needs TimeSpan.FromMinutes(90) here and cannot be
        /// expressed through GetSignedUrl.
        /// </summary>
        Task<string> GenerateSignedUrlAsync(string fileUrl, TimeSpan expiration, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returned as a long, so sizes beyond the int range fit.
        /// </summary>
        Task<long> GetFileSizeAsync(string fileUrl, CancellationToken cancellationToken = default);
        /// <summary>
        /// Lists by an optional prefix and takes no container argument, unlike
        /// ListBlobsWithMetadataAsync, which also accepts containerName.
        /// </summary>
        Task<IEnumerable<string>> ListFilesAsync(string? prefix = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Checks existence by URL without downloading the content.
        /// </summary>
        Task<bool> ExistsAsync(string fileUrl, CancellationToken cancellationToken = default);

        /// <summary>
        /// Delete all files in a folder (prefix).
        /// </summary>
        /// <param name="folderPrefix">The folder prefix to delete (e.g., "org/layout-files/")</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Number of files deleted</returns>
        Task<int> DeleteFolderAsync(string folderPrefix, CancellationToken cancellationToken = default);

        // New methods (Photo uploads and file storage)

        /// <summary>
        /// Upload a photo with organization context and automatic path generation.
        /// </summary>
        /// <param name="fileStream">The photo file stream</param>
        /// <param name="fileName">Original filename</param>
        /// <param name="contentType">MIME type (image/jpeg, image/png, etc.)</param>
        /// <param name="organizationId">Organization GUID for multi-tenant isolation</param>
        /// <param name="category">Photo category (inventory, asset, staff, system)</param>
        /// <returns>Public blob URL</returns>
        Task<string> UploadPhotoAsync(
            Stream fileStream,
            string fileName,
            string contentType,
            Guid organizationId,
            string category = "general");

        /// <summary>
        /// Delete a photo and its thumbnail
        /// </summary>
        /// <param name="fileUrl">Blob URL or relative path</param>
        /// <returns>True if deleted successfully</returns>
        Task<bool> DeletePhotoAsync(string fileUrl);

        /// <summary>
        /// Try to download a file, returning null if not found (instead of throwing)
        /// </summary>
        Task<Stream?> TryDownloadFileAsync(string fileUrl);

        /// <summary>
        /// Build the canonical blob path for an activity-log media photo.
        /// Structure: activity-media/{orgId}/org/{userId}/activities/{activityId}/{filename}
        /// </summary>
        string BuildActivityMediaBlobPath(Guid organizationId, Guid userId, Guid activityId, string fileName);

        /// <summary>
        /// Create a write-only SAS URL so a client can upload directly to blob storage
        /// without passing bytes through this API.
        /// </summary>
        /// <param name="blobPath">Full blob path within the container</param>
        /// <param name="expiry">How long the SAS URL is valid</param>
        /// <param name="cancellationToken"></param>
        Task<string> CreateWriteSasAsync(string blobPath, TimeSpan expiry, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get public URL for a blob.
        /// </summary>
        /// <param name="blobPath">Blob path within the container</param>
        /// <returns>Full blob URL</returns>
        string GetPublicUrl(string blobPath);

        /// <summary>
        /// Get public URL for a blob with explicit container.
        /// </summary>
        /// <param name="containerName">Container name (e.g. "activity-media")</param>
        /// <param name="blobPath">Blob path within the container</param>
        /// <returns>Full blob URL</returns>
        string GetPublicUrl(string containerName, string blobPath);

        /// <summary>
        /// Get a signed (time-limited) URL for accessing a blob
        /// </summary>
        /// <param name="fileUrl">Blob URL or relative path</param>
        /// <param name="expirationHours">Hours until URL expires (default 1 hour)</param>
        /// <returns>Signed URL with SAS token</returns>
        string GetSignedUrl(string fileUrl, int expirationHours = 1);

        // --- Receipt & Attachment Storage ---

        /// <summary>
        /// Download a file together with its content type.
        /// </summary>
        Task<(Stream? Stream, string? ContentType)> DownloadWithContentTypeAsync(
            string fileUrl,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Download file content as bytes.
        /// </summary>
        Task<byte[]> DownloadBytesAsync(string fileUrl, CancellationToken cancellationToken = default);

        /// <summary>
        /// Copy a blob to a new location
        /// </summary>
        Task<string> CopyAsync(
            string sourceUrl,
            string destinationFolder,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Get storage statistics for an organization
        /// </summary>
        Task<StorageStatistics> GetStorageStatisticsAsync(Guid organizationId);

        // --- Automatic Thumbnail Generation ---

        /// <summary>
        /// Generate and upload an optimized thumbnail for an image.
        /// </summary>
        /// <param name="sourceUrl">URL or path to the source image</param>
        /// <param name="organizationId">Organization for blob storage path</param>
        /// <param name="maxDimension">Maximum width/height in pixels (default 320)</param>
        /// <param name="quality">JPEG quality 1-100 (default 85)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>URL of the uploaded thumbnail, or null if source is not an image</returns>
        Task<string?> GenerateAndUploadThumbnailAsync(
            string sourceUrl,
            Guid organizationId,
            int maxDimension = 320,
            int quality = 85,
            CancellationToken cancellationToken = default);

        // --- SaaS Admin: Tenant Document Management ---

        /// <summary>
        /// Upload a file with arbitrary metadata key-value pairs attached to the blob.
        /// Used by SaaS Admin Document Vault for tenant document management.
        /// </summary>
        Task<Result<StorageUploadResult>> UploadFileWithMetadataAsync(
            byte[] fileData,
            string blobPath,
            string contentType,
            IReadOnlyDictionary<string, string> metadata,
            string? containerName = null,
            CancellationToken cancellationToken = default,
            bool overwrite = true);

        /// <summary>
        /// List blobs in a container with their metadata.
        /// Used by SaaS Admin Document Vault to populate documents list.
        /// </summary>
        Task<IReadOnlyList<StorageBlobInfo>> ListBlobsWithMetadataAsync(
            string? prefix = null,
            string? containerName = null,
            CancellationToken cancellationToken = default);
    }
}
