namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Photo storage abstraction — provides file upload, deletion, streaming, and thumbnail URL generation.
    /// </summary>
    public interface IPhotoStorageService
    {
        /// <summary>Upload a photo from an IFormFile with org-based path isolation.</summary>
        Task<string> UploadPhotoAsync(Microsoft.AspNetCore.Http.IFormFile file, Guid organizationId, string category = "general", CancellationToken cancellationToken = default);

        /// <summary>Upload a photo from a byte array.</summary>
        Task<string> UploadPhotoFromBytesAsync(byte[] bytes, string fileName, Guid organizationId, string category = "general", CancellationToken cancellationToken = default);

        /// <summary>Upload a photo from raw stream with explicit metadata.</summary>
        Task<string> UploadPhotoAsync(Stream stream, string fileName, string contentType, Guid organizationId, string category = "inventory", CancellationToken cancellationToken = default);

        /// <summary>Delete a photo by its public URL.</summary>
        Task<bool> DeletePhotoAsync(string photoUrl, CancellationToken cancellationToken = default);

        /// <summary>Get stream for a uploaded photo by its public URL.</summary>
        Task<Stream?> GetPhotoStreamAsync(string photoUrl, CancellationToken cancellationToken = default);

        /// <summary>Get a thumbnail URL for a photo at the given size.</summary>
        string GetThumbnailUrl(string photoUrl, int width = 200, int height = 200);
    }
}
