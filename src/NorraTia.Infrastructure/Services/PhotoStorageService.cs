/*
 * Uploads organization photos to a blob container through IStorageService, and later maps the URLs
 * it returned back to blobs for deletion or download. The three upload entry points (form file,
 * stream, raw bytes) each hold the content as a byte array, enforce a 10 MB cap, build a blob path
 * from organization id, category and a fresh GUID plus extension, and upload it. The returned URL
 * is the configured CDN base joined to that path, or a URL from the storage service when no CDN is
 * set. Delete and download reverse the mapping with ExtractBlobNameFromUrl, so that method has to
 * recognize the URL forms the uploads hand out.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Photo storage service implementation using Azure Blob Storage
/// </summary>
public class PhotoStorageService : IPhotoStorageService
{
    private readonly IStorageService _storageService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PhotoStorageService> _logger;
    /// <summary>
    /// Blob container for every photo path; defaults to "photos" when unset, and
    /// ExtractBlobNameFromUrl searches URL paths for this name.
    /// </summary>
    private readonly string _containerName;
    /// <summary>
    /// Empty when no CDN is configured; a non-empty value makes uploads return CDN URLs and lets
    /// GetThumbnailUrl and ExtractBlobNameFromUrl treat URLs with this prefix as CDN URLs.
    /// </summary>
    private readonly string _cdnBaseUrl;

    // SAS URL expiration time - 7 days (max for user delegation key)
    private static readonly TimeSpan SasExpiration = TimeSpan.FromDays(7);

    public PhotoStorageService(
        IStorageService storageService,
        IConfiguration configuration,
        ILogger<PhotoStorageService> logger)
    {
        _storageService = storageService;
        _configuration = configuration;
        _logger = logger;
        _containerName = configuration["Azure:Storage:PhotoContainer"] ?? "photos";
        _cdnBaseUrl = configuration["Azure:Storage:CdnUrl"] ?? "";
    }

    /// <summary>
    /// ArgumentException for bad input and InvalidOperationException for a failed upload are logged
    /// by the catch and rethrown unchanged.
    /// </summary>
    public async Task<string> UploadPhotoAsync(IFormFile file, Guid organizationId, string category = "general", CancellationToken cancellationToken = default)
    {
        try
        {
            // Null and zero-length files fail before the size check below, whose limit is
            // 10,485,760 bytes; a file of exactly that size passes.
            if (file == null || file.Length == 0)
            {
                throw new ArgumentException("File is empty");
            }

            // Validate file size (max 10MB for inspection and bridge photos)
            if (file.Length > 10 * 1024 * 1024)
            {
                throw new ArgumentException("File size exceeds 10MB limit");
            }

            // Validate file type
            var allowedExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif", ".bmp", ".tiff" };
            // GetExtension keeps the dot and lowercasing makes the check case-insensitive, so
            // "IMG_1.JPG" gives ".jpg"; a name without an extension gives an empty string, which
            // is not in the list and is rejected.
            var extension = Path.GetExtension(file.FileName).ToLowerInvariant();

            if (!allowedExtensions.Contains(extension))
            {
                throw new ArgumentException($"File type {extension} is not allowed");
            }

            // Generate unique blob name with organization and category
            var fileName = $"{organizationId}/{category}/{Guid.NewGuid()}{extension}";
            // The blob path reads organization id/category/new GUID plus extension, so repeated
            // uploads of one file land on different blobs; category is used as given, so slashes
            // in it add path segments.
            var contentType = GetContentType(extension);

            // Read file into byte array
            byte[] fileBytes;
            using (var stream = file.OpenReadStream())
            using (var memoryStream = new MemoryStream())
            {
                // The whole file is copied into memory because UploadFileToPathAsync takes a byte
                // array; the size check above bounds this copy.
                await stream.CopyToAsync(memoryStream, cancellationToken);
                fileBytes = memoryStream.ToArray();
            }

            var uploadResult = await _storageService.UploadFileToPathAsync(
                fileBytes,
                fileName,
                contentType,
                _containerName,
                cancellationToken: cancellationToken);

            // A success flag with no value is treated the same as a failure.
            if (!uploadResult.IsSuccess || uploadResult.Value == null)
            {
                throw new InvalidOperationException(uploadResult.Error ?? "Photo upload failed.");
            }

            // Generate public or SAS URL
            var url = string.IsNullOrEmpty(_cdnBaseUrl)
                ? await _storageService.GenerateSignedUrlAsync(uploadResult.Value.Url, SasExpiration, cancellationToken)
                : $"{_cdnBaseUrl}/{fileName}";

            // Without a CDN the URL above is a signed URL for the uploaded blob lasting
            // SasExpiration; with one it is the CDN base plus the blob path, which
            // ExtractBlobNameFromUrl later strips back off.
            _logger.LogInformation("Uploaded photo {FileName} for organization {OrganizationId}", fileName, organizationId);

            return url;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading photo for organization {OrganizationId}", organizationId);
            throw;
        }
    }

    /// <summary>
    /// Unlike the form-file upload, this variant checks no extension list, so an unlisted extension
    /// is uploaded with the application/octet-stream type from GetContentType.
    /// </summary>
    public async Task<string> UploadPhotoAsync(Stream stream, string fileName, string contentType, Guid organizationId, string category = "inventory", CancellationToken cancellationToken = default)
    {
        try
        {
            if (stream == null)
            {
                throw new ArgumentException("Stream is null");
            }

            // Read stream into byte array (more efficient for blob storage)
            MemoryStream? tempStream = null;
            byte[] fileBytes;
            
            // A non-seekable stream is copied in full before its size is known, so an oversized
            // stream is read completely into memory before it is rejected.
            if (!stream.CanSeek)
            {
                tempStream = new MemoryStream();
                try
                {
                    await stream.CopyToAsync(tempStream, cancellationToken);
                    if (tempStream.Length == 0)
                    {
                        throw new ArgumentException("Stream is empty");
                    }
                    if (tempStream.Length > 10 * 1024 * 1024)
                    {
                        throw new ArgumentException("Stream size exceeds 10MB limit");
                    }
                    fileBytes = tempStream.ToArray();
                }
                finally
                {
                    // ToArray has already copied the bytes out, so the buffer can be disposed
                    // here.
                    tempStream?.Dispose();
                }
            }
            else
            {
                // For a seekable stream Length is the total length whatever the current position,
                // so the size checks run before any read, and rewinding to 0 makes the copy start
                // at the beginning even if the caller already read from it.
                if (stream.Length == 0)
                {
                    throw new ArgumentException("Stream is empty");
                }
                if (stream.Length > 10 * 1024 * 1024)
                {
                    throw new ArgumentException("Stream size exceeds 10MB limit");
                }
                stream.Position = 0;
                tempStream = new MemoryStream();
                try
                {
                    await stream.CopyToAsync(tempStream, cancellationToken);
                    fileBytes = tempStream.ToArray();
                }
                finally
                {
                    tempStream?.Dispose();
                }
            }

            // Determine extension from fileName
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            // A missing extension defaults to .jpg, so a name "scan" is stored as a .jpg blob with
            // image/jpeg.
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".jpg";
            }

            // Generate unique blob name
            var blobFileName = $"{organizationId}/{category}/{Guid.NewGuid()}{extension}";

            var photoContentType = GetContentType(extension);

            var uploadResult = await _storageService.UploadFileToPathAsync(
                fileBytes,
                blobFileName,
                photoContentType,
                _containerName,
                cancellationToken: cancellationToken);

            if (!uploadResult.IsSuccess || uploadResult.Value == null)
            {
                throw new InvalidOperationException(uploadResult.Error ?? "Photo upload failed.");
            }

            // Without a CDN this returns the storage URL from the upload result as is, without the
            // signing step the other two upload methods apply.
            var url = string.IsNullOrEmpty(_cdnBaseUrl)
                ? uploadResult.Value.Url
                : $"{_cdnBaseUrl}/{blobFileName}";

            _logger.LogInformation("Uploaded photo from stream {FileName} for organization {OrganizationId}", blobFileName, organizationId);

            return url;
        }
        catch (Exception ex)
        {
            // The log names the caller's file name because the failure may happen before the blob
            // name exists.
            _logger.LogError(ex, "Error uploading photo from stream {FileName}", fileName);
            throw;
        }
    }

    /// <summary>
    /// Same checks and path scheme as the stream variant, but on the given array, so no copy is
    /// made and the size check needs no read.
    /// </summary>
    public async Task<string> UploadPhotoFromBytesAsync(byte[] bytes, string fileName, Guid organizationId, string category = "general", CancellationToken cancellationToken = default)
    {
        try
        {
            if (bytes == null || bytes.Length == 0)
            {
                throw new ArgumentException("Byte array is empty");
            }

            if (bytes.Length > 10 * 1024 * 1024)
            {
                throw new ArgumentException("File size exceeds 10MB limit");
            }

            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".jpg";
            }

            var blobFileName = $"{organizationId}/{category}/{Guid.NewGuid()}{extension}";
            var bytesContentType = GetContentType(extension);

            var uploadResult = await _storageService.UploadFileToPathAsync(
                bytes,
                blobFileName,
                bytesContentType,
                _containerName,
                cancellationToken: cancellationToken);

            if (!uploadResult.IsSuccess || uploadResult.Value == null)
            {
                throw new InvalidOperationException(uploadResult.Error ?? "Photo upload failed.");
            }

            // Same URL choice as the form-file upload: signed URL without a CDN, CDN path
            // otherwise.
            var url = string.IsNullOrEmpty(_cdnBaseUrl)
                ? await _storageService.GenerateSignedUrlAsync(uploadResult.Value.Url, SasExpiration, cancellationToken)
                : $"{_cdnBaseUrl}/{blobFileName}";

            _logger.LogInformation("Uploaded photo from bytes {FileName} for organization {OrganizationId}", blobFileName, organizationId);

            return url;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading photo from bytes for organization {OrganizationId}", organizationId);
            throw;
        }
    }

    /// <summary>
    /// Returns false instead of throwing for unrecognized URLs and for any exception, so callers
    /// only ever get a bool.
    /// </summary>
    public async Task<bool> DeletePhotoAsync(string photoUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            // Extract blob name from URL
            var blobName = ExtractBlobNameFromUrl(photoUrl);
            if (string.IsNullOrEmpty(blobName))
            {
                _logger.LogWarning("Could not extract blob name from URL: {PhotoUrl}", photoUrl);
                return false;
            }

            // Rebuilding the URL from container and blob name turns a CDN or signed URL into the
            // storage URL the delete call works with.
            var blobUrl = _storageService.GetPublicUrl(_containerName, blobName);
            var result = await _storageService.DeleteFileAsync(blobUrl, cancellationToken);
            
            _logger.LogInformation("Deleted photo {BlobName}: {Success}", blobName, result);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting photo {PhotoUrl}", photoUrl);
            return false;
        }
    }

    /// <summary>
    /// Null stands for an unrecognized URL, a missing blob or any exception; the existence check
    /// keeps a missing blob from reaching the download call.
    /// </summary>
    public async Task<Stream?> GetPhotoStreamAsync(string photoUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobName = ExtractBlobNameFromUrl(photoUrl);
            if (string.IsNullOrEmpty(blobName))
            {
                return null;
            }

            var blobUrl = _storageService.GetPublicUrl(_containerName, blobName);

            if (!await _storageService.ExistsAsync(blobUrl, cancellationToken))
            {
                return null;
            }

            return await _storageService.TryDownloadFileAsync(blobUrl);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting photo stream for {PhotoUrl}", photoUrl);
            return null;
        }
    }

    /// <summary>
    /// Only URLs under the CDN base get resize parameters; with the defaults a CDN URL gains
    /// "?w=200&amp;h=200&amp;mode=crop", and any other URL comes back unchanged.
    /// </summary>
    public string GetThumbnailUrl(string photoUrl, int width = 200, int height = 200)
    {
        // If using CDN with image processing capabilities (like Cloudflare Images),
        // we can append transformation parameters
        if (!string.IsNullOrEmpty(_cdnBaseUrl) && photoUrl.StartsWith(_cdnBaseUrl))
        {
            return $"{photoUrl}?w={width}&h={height}&mode=crop";
        }

        // For direct Azure Blob Storage, return the original URL.
        return photoUrl;
    }

    /// <summary>
    /// Returns an empty string rather than throwing, since both callers treat empty as not found.
    /// </summary>
    private string ExtractBlobNameFromUrl(string url)
    {
        try
        {
            // If URL starts with CDN base, strip it
            if (!string.IsNullOrEmpty(_cdnBaseUrl) && url.StartsWith(_cdnBaseUrl))
            {
                // With a CDN base B, the URL B/org/cat/f.jpg becomes /org/cat/f.jpg and then
                // org/cat/f.jpg once the leading slash is trimmed.
                return url.Substring(_cdnBaseUrl.Length).TrimStart('/');
            }

            // Extract from Azure Blob URL: https://account.blob.core.windows.net/container/path
            var uri = new Uri(url);

            // Skip container name (usually photos) and return the rest
            var containerIndex = uri.AbsolutePath.IndexOf("/" + _containerName + "/");
            if (containerIndex >= 0)
            {
                // AbsolutePath excludes the query string, so SAS parameters are dropped; for
                // /photos/org/cat/f.jpg the match is at index 0 and skipping 0 + 6 + 2 characters
                // (the name and both slashes) leaves org/cat/f.jpg.
                return uri.AbsolutePath.Substring(containerIndex + _containerName.Length + 2);
            }

            // Fallback: take the last three path segments (organization/category/file)
            var match = System.Text.RegularExpressions.Regex.Match(uri.AbsolutePath, @"/([^/]+/[^/]+/[^/]+\.[a-z]+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The pattern takes the last three segments when the final one ends in a dot and
            // letters, so /x/org/cat/f.jpg yields org/cat/f.jpg.
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return string.Empty;
        }
        catch
        {
            // Relative, malformed or null URLs throw from StartsWith or the Uri constructor and
            // end up here as an empty result.
            return string.Empty;
        }
    }

    private string GetContentType(string extension)
    {
        // Any extension not listed maps to application/octet-stream, which only the stream and
        // bytes uploads can reach, since the form-file upload rejects other extensions first.
        return extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".heic" => "image/heic",
            ".heif" => "image/heif",
            ".bmp" => "image/bmp",
            ".tiff" => "image/tiff",
            _ => "application/octet-stream"
        };
    }
}
