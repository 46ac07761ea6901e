/*
 * Stores, reads, signs and deletes files in Azure Blob Storage behind IStorageService, using one
 * BlobServiceClient built from a connection string and a default container client opened once in
 * the constructor. Uploads go either under a fresh GUID segment, so repeated file names do not
 * collide, or to an exact path the caller gives. Image uploads can also write a downscaled JPEG
 * beside the original, named as the blob name plus '.thumb.jpg'. Methods that take a URL pass it
 * through ParseBlobUrl and GetBlobClientFromUrl, which turn the URL path back into a container and
 * blob name on the configured account. Errors are handled differently per method: some rethrow,
 * some return Result failures, and others fall back to null, false, 0 or the input URL.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace NorraTia.Infrastructure.Services;

public class AzureBlobStorageService : IStorageService
{
    private readonly ILogger<AzureBlobStorageService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Default container, read from Azure:Storage:ContainerName or else 'photos'. Methods that can
    /// choose another container compare names against this one with OrdinalIgnoreCase.
    /// </summary>
    private readonly string _containerName;
    private readonly BlobServiceClient _blobServiceClient;
    /// <summary>
    /// Shared client for the default container. Any other container gets a fresh client from
    /// _blobServiceClient on each call.
    /// </summary>
    private readonly BlobContainerClient _containerClient;

    public AzureBlobStorageService(
        ILogger<AzureBlobStorageService> logger,
        IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
        _containerName = configuration["Azure:Storage:ContainerName"] ?? "photos";

        // Initialize Azure Blob Storage client
        var connectionString = configuration.GetConnectionString("blobs") ??
                              configuration["Azure:Storage:ConnectionString"];

        // ConnectionStrings:blobs wins when both sources are set. An empty value counts as
        // missing, so construction fails at once rather than on first use.
        if (string.IsNullOrEmpty(connectionString))
        {
            throw new InvalidOperationException("Azure Storage connection string is not configured. Set ConnectionStrings:blobs or Azure:Storage:ConnectionString");
        }

        // A connection string that contains an account key gives clients that hold a shared key,
        // and that is what makes CanGenerateSasUri true in the signing methods.
        _blobServiceClient = new BlobServiceClient(connectionString);
        // The container is created synchronously right after this, so constructing the service
        // makes a network call and fails if the account cannot be reached.
        _containerClient = _blobServiceClient.GetBlobContainerClient(_containerName);

        // Ensure container exists
        _containerClient.CreateIfNotExists();
    }

    /// <summary>
    /// Uploads the stream from its current position to GUID/fileName in the default container and
    /// returns the plain blob URL with no SAS. For example, 'a.jpg' lands at '&lt;new
    /// guid&gt;/a.jpg'. Failures are logged and rethrown, unlike the Result-returning overload.
    /// </summary>
    public async Task<string> UploadFileAsync(Stream fileStream, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        try
        {
            // The fresh GUID segment keeps two uploads with the same name from overwriting each
            // other. fileName is used as given, so slashes in it add further path segments.
            var blobName = $"{Guid.NewGuid()}/{fileName}";
            var blobClient = _containerClient.GetBlobClient(blobName);
            var blobHttpHeaders = new BlobHttpHeaders { ContentType = contentType };
            await blobClient.UploadAsync(fileStream, new BlobUploadOptions { HttpHeaders = blobHttpHeaders }, cancellationToken);
            return blobClient.Uri.AbsoluteUri;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading file {FileName}", fileName);
            throw;
        }
    }

    /// <summary>
    /// Builds a path scoped by organization, user and activity without touching storage.
    /// Path.GetFileName drops any directory part of fileName, so '../x/clip.mp4' becomes 'clip.mp4'
    /// and adds no extra segments.
    /// </summary>
    public string BuildActivityMediaBlobPath(Guid organizationId, Guid userId, Guid activityId, string fileName)
    {
        var safeFileName = Path.GetFileName(fileName);
        return $"org/{organizationId}/user/{userId}/activities/{activityId}/media/{safeFileName}";
    }

    /// <summary>
    /// Signs a blob-scoped SAS for blobPath in the default container that allows add, create and
    /// write but not read, list or delete. It throws instead of falling back when the client holds
    /// no shared key. The work is synchronous; the Task only wraps the result.
    /// </summary>
    public Task<string> CreateWriteSasAsync(string blobPath, TimeSpan expiry, CancellationToken cancellationToken = default)
    {
        var blobClient = _containerClient.GetBlobClient(blobPath);
        if (!blobClient.CanGenerateSasUri)
        {
            throw new InvalidOperationException("Blob client cannot generate SAS URI. Ensure the storage client is configured with a shared key credential.");
        }

        // StartsOn is set five minutes back so a token used at once still works if the service
        // clock runs slightly behind. ExpiresOn counts from now, so a 15-minute expiry gives about
        // a 20-minute window overall.
        var sasBuilder = new BlobSasBuilder
        {
            BlobContainerName = _containerName,
            BlobName = blobPath,
            Resource = "b",
            StartsOn = DateTimeOffset.UtcNow.AddMinutes(-5),
            ExpiresOn = DateTimeOffset.UtcNow.Add(expiry)
        };
        sasBuilder.SetPermissions(BlobSasPermissions.Add | BlobSasPermissions.Create | BlobSasPermissions.Write);
        return Task.FromResult(blobClient.GenerateSasUri(sasBuilder).AbsoluteUri);
    }

    /// <summary>
    /// Wraps the bytes in a MemoryStream and defers to the stream overload, so blob naming, headers
    /// and rethrow behaviour are the same.
    /// </summary>
    public async Task<string> UploadFileAsync(byte[] fileData, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        using var stream = new MemoryStream(fileData);
        return await UploadFileAsync(stream, fileName, contentType, cancellationToken);
    }

    /// <summary>
    /// Stores the bytes at folder/GUID/fileName, or GUID/fileName when folder is empty, then
    /// optionally writes a thumbnail. A failure of the main upload becomes a Failure carrying the
    /// exception message instead of an exception; a thumbnail failure does not fail the call.
    /// </summary>
    public async Task<Result<StorageUploadResult>> UploadFileAsync(
        byte[] fileData,
        string fileName,
        string contentType,
        string folder,
        bool generateThumbnail = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var blobName = string.IsNullOrEmpty(folder)
                ? $"{Guid.NewGuid()}/{fileName}"
                : $"{folder}/{Guid.NewGuid()}/{fileName}";
            using var ms = new MemoryStream(fileData);
            var blobClient = _containerClient.GetBlobClient(blobName);
            var blobHttpHeaders = new BlobHttpHeaders { ContentType = contentType };
            await blobClient.UploadAsync(ms, new BlobUploadOptions { HttpHeaders = blobHttpHeaders }, cancellationToken);
            var photoUrl = blobClient.Uri.AbsoluteUri;
            string? thumbnailUrl = null;
            // Thumbnails are tried only for content types starting with 'image/', checked
            // case-insensitively. The type is taken as sent, so bytes the decoder cannot read just
            // leave thumbnailUrl null.
            if (generateThumbnail && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A separate read-only stream over the same bytes is needed because ms was
                    // already read to its end by the upload.
                    using var thumbStream = new MemoryStream(fileData, writable: false);
                    using var managedThumbStream = new SKManagedStream(thumbStream);
                    using var codec = SKCodec.Create(managedThumbStream);
                    // SKCodec.Create returns null for data it does not recognise; that case skips
                    // the thumbnail without logging a warning.
                    if (codec != null)
                    {
                        using var original = SKBitmap.Decode(codec);
                        if (original != null)
                        {
                            const int maxDim = 320;
                            // The scale fits the longer side into 320 pixels. A 4000x3000 image
                            // gives min(0.08, 0.1067) = 0.08, so it becomes 320x240. A 200x100
                            // image gives 1.6, which is not below 1, so it keeps its size and is
                            // never enlarged.
                            var scale = Math.Min((double)maxDim / original.Width, (double)maxDim / original.Height);
                            var newWidth = original.Width;
                            var newHeight = original.Height;
                            if (scale < 1)
                            {
                                newWidth = (int)Math.Round(original.Width * scale);
                                newHeight = (int)Math.Round(original.Height * scale);
                            }
                            // The target bitmap keeps the source colour and alpha types, and
                            // ScalePixels fills it with linear filtering.
                            using var resized = new SKBitmap(newWidth, newHeight, original.ColorType, original.AlphaType);
                            original.ScalePixels(resized, new SKSamplingOptions(SKFilterMode.Linear));
                            using var thumbImage = SKImage.FromBitmap(resized);
                            // Output is always JPEG at quality 85, whatever the source format,
                            // which is why the name ends in .jpg and the content type below is
                            // fixed.
                            using var thumbData = thumbImage.Encode(SKEncodedImageFormat.Jpeg, 85);
                            using var thumbOut = new MemoryStream();
                            thumbData.SaveTo(thumbOut);
                            // SaveTo leaves the position at the end, so without this rewind the
                            // upload would send zero bytes.
                            thumbOut.Position = 0;
                            // The thumbnail sits beside the original: 'gallery/<guid>/x.png' gets
                            // 'gallery/<guid>/x.png.thumb.jpg'. This is the same suffix
                            // GenerateThumbnailAsync and GenerateAndUploadThumbnailAsync use.
                            var thumbBlobName = blobName + ".thumb.jpg";
                            var thumbClient = _containerClient.GetBlobClient(thumbBlobName);
                            await thumbClient.UploadAsync(thumbOut, new BlobUploadOptions
                            {
                                HttpHeaders = new BlobHttpHeaders { ContentType = "image/jpeg" }
                            }, cancellationToken);
                            thumbnailUrl = thumbClient.Uri.AbsoluteUri;
                        }
                    }
                }
                catch (Exception thumbEx)
                {
                    // The warning is logged and the error swallowed, so the original, already
                    // uploaded, is still reported as a success.
                    _logger.LogWarning(thumbEx, "Thumbnail generation failed for {FileName}; continuing without thumbnail.", fileName);
                }
            }
            // FileSize is the length of the input bytes, not a value read back from storage.
            return Result<StorageUploadResult>.Success(new StorageUploadResult
            {
                Url = photoUrl,
                ThumbnailUrl = thumbnailUrl,
                FileSize = fileData.Length,
                ContentType = contentType
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading file {FileName} to folder {Folder}", fileName, folder);
            return Result<StorageUploadResult>.Failure($"Failed to upload file: {ex.Message}");
        }
    }

    /// <summary>
    /// Uploads to an exact path the caller chooses, with no GUID segment, optionally in another
    /// container. Empty data or a blank path returns a Failure before any network call.
    /// </summary>
    public async Task<Result<StorageUploadResult>> UploadFileToPathAsync(
        byte[] fileData,
        string blobPath,
        string contentType,
        string? containerName = null,
        CancellationToken cancellationToken = default,
        bool overwrite = true)
    {
        if (fileData == null || fileData.Length == 0)
            return Result<StorageUploadResult>.Failure("File data must be non-empty.");
        if (string.IsNullOrWhiteSpace(blobPath))
            return Result<StorageUploadResult>.Failure("Blob path is required.");

        try
        {
            BlobContainerClient targetContainer;
            // A blank name, or one matching the default container case-insensitively, reuses the
            // shared client. Any other name gets a new client and a create-if-missing request on
            // every call.
            if (string.IsNullOrWhiteSpace(containerName) || string.Equals(containerName, _containerName, StringComparison.OrdinalIgnoreCase))
            {
                targetContainer = _containerClient;
            }
            else
            {
                targetContainer = _blobServiceClient.GetBlobContainerClient(containerName);
                await targetContainer.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
            }

            var blobClient = targetContainer.GetBlobClient(blobPath);
            using var ms = new MemoryStream(fileData, writable: false);
            var options = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders { ContentType = contentType }
            };
            // With overwrite off, IfNoneMatch '*' makes the service reject the upload when a blob
            // already exists at the path. That rejection is caught below and returned as a
            // Failure. With overwrite on, the default, an existing blob is replaced.
            if (!overwrite)
                options.Conditions = new BlobRequestConditions { IfNoneMatch = Azure.ETag.All };

            await blobClient.UploadAsync(ms, options, cancellationToken);
            return Result<StorageUploadResult>.Success(new StorageUploadResult
            {
                Url = blobClient.Uri.AbsoluteUri,
                ThumbnailUrl = null,
                FileSize = fileData.Length,
                ContentType = contentType
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading bytes to blob path {BlobPath} in container {Container}", blobPath, containerName ?? _containerName);
            return Result<StorageUploadResult>.Failure($"Failed to upload to {blobPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the URL to a blob and returns its streaming content, which the caller must dispose.
    /// A 404 gives null; any other error is logged and rethrown.
    /// </summary>
    public async Task<Stream?> DownloadFileAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = GetBlobClientFromUrl(fileUrl);
            var response = await blobClient.DownloadStreamingAsync(null, cancellationToken);
            return response.Value.Content;
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            _logger.LogWarning("Blob not found: {FileUrl}", fileUrl);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading file {FileUrl}", fileUrl);
            throw;
        }
    }

    /// <summary>
    /// Returns true only when a blob existed and was removed. A missing blob gives false, and so
    /// does any error, which is logged instead of thrown.
    /// </summary>
    public async Task<bool> DeleteFileAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = GetBlobClientFromUrl(fileUrl);
            var response = await blobClient.DeleteIfExistsAsync(DeleteSnapshotsOption.None, null, cancellationToken);
            return response.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting file {FileUrl}", fileUrl);
            return false;
        }
    }

    /// <summary>
    /// Deletes every blob in the default container whose name starts with folderPrefix and returns
    /// a count of completed delete calls.
    /// </summary>
    public async Task<int> DeleteFolderAsync(string folderPrefix, CancellationToken cancellationToken = default)
    {
        var deletedCount = 0;
        try
        {
            var blobs = _containerClient.GetBlobsAsync(prefix: folderPrefix, cancellationToken: cancellationToken);
            await foreach (var blobItem in blobs)
            {
                try
                {
                    var blobClient = _containerClient.GetBlobClient(blobItem.Name);
                    await blobClient.DeleteIfExistsAsync(cancellationToken: cancellationToken);
                    // The count rises whenever the call does not throw, even when the blob was
                    // already gone, so it counts successful calls rather than blobs actually
                    // removed.
                    deletedCount++;
                }
                catch (Exception ex)
                {
                    // One failing blob is logged and skipped so the rest of the listing is still
                    // processed.
                    _logger.LogWarning(ex, "Failed to delete blob {BlobName}", blobItem.Name);
                }
            }
            _logger.LogInformation("Deleted {Count} blobs with prefix {Prefix}", deletedCount, folderPrefix);
        }
        catch (Exception ex)
        {
            // A failure in the listing itself ends the loop. The count so far is still returned
            // and no exception escapes.
            _logger.LogError(ex, "Error deleting folder {FolderPrefix}", folderPrefix);
        }
        return deletedCount;
    }

    /// <summary>
    /// Returns a read-only SAS URL valid from now until now plus expiration. When the client cannot
    /// sign, or anything throws, it returns fileUrl unchanged, so the value alone does not show
    /// whether signing happened.
    /// </summary>
    public async Task<string> GenerateSignedUrlAsync(string fileUrl, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        try
        {
            // Container and blob name come from the same parse that GetBlobClientFromUrl runs, so
            // they match the client that signs.
            var (container, blobName) = ParseBlobUrl(fileUrl);
            var blobClient = GetBlobClientFromUrl(fileUrl);
            if (blobClient.CanGenerateSasUri)
            {
                var sasBuilder = new BlobSasBuilder
                {
                    BlobContainerName = container,
                    BlobName = blobName,
                    Resource = "b",
                    StartsOn = DateTimeOffset.UtcNow,
                    ExpiresOn = DateTimeOffset.UtcNow.Add(expiration)
                };
                sasBuilder.SetPermissions(BlobSasPermissions.Read);
                var sasUri = blobClient.GenerateSasUri(sasBuilder);
                return sasUri.AbsoluteUri;
            }
            await Task.CompletedTask;
            return fileUrl;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating signed URL for {FileUrl}", fileUrl);
            return fileUrl;
        }
    }

    public async Task<long> GetFileSizeAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = GetBlobClientFromUrl(fileUrl);
            var properties = await blobClient.GetPropertiesAsync(cancellationToken: cancellationToken);
            return properties.Value.ContentLength;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting file size for {FileUrl}", fileUrl);
            return 0;
        }
    }

    /// <summary>
    /// Returns only the blob-name half of ParseBlobUrl.
    /// </summary>
    private string ExtractBlobName(string fileUrl)
    {
        return ParseBlobUrl(fileUrl).BlobName;
    }

    /// <summary>
    /// Splits a blob URL or relative upload path into container and blob name. Blob name segments
    /// are unescaped from the URL path.
    /// </summary>
    private (string Container, string BlobName) ParseBlobUrl(string fileUrl)
    {
        // Relative upload paths are not URLs. They map to the default container with the leading
        // slash trimmed, so '/uploads/a/b.jpg' becomes blob 'uploads/a/b.jpg'. Both prefix checks
        // are case-sensitive.
        if (fileUrl.StartsWith("/uploads/") || fileUrl.StartsWith("uploads/"))
        {
            _logger.LogDebug("Skipping local file path (not a blob storage URL): {FileUrl}", fileUrl);
            return (_containerName, fileUrl.TrimStart('/'));
        }

        // Anything else must be an absolute URI or this constructor throws into the caller's
        // catch. Only the path is used below; the host is ignored.
        var uri = new Uri(fileUrl);
        var segments = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Split('/', 3);

        // The local storage emulator puts the account name first in the path, so
        // '/devstoreaccount1/photos/abc/x.jpg' gives container 'photos' and blob 'abc/x.jpg'.
        if (segments.Length >= 3 && segments[0] == "devstoreaccount1")
        {
            return (segments[1], segments[2]);
        }
        if (segments.Length >= 2)
        {
            // Rejoining the remaining parts rebuilds the blob name, so the earlier example gives
            // container 'photos' and blob 'abc/x.jpg'.
            return (segments[0], string.Join("/", segments.Skip(1)));
        }

        // A single-segment path such as '/x.jpg' ends up here and is read as a blob in the default
        // container.
        _logger.LogWarning("Could not parse blob URL: {FileUrl}", fileUrl);
        return (_containerName, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
    }

    /// <summary>
    /// Uses the container named in the URL even when it differs from the configured one, but always
    /// on the account from the connection string. A URL from another account therefore resolves to
    /// the same-named blob on this account.
    /// </summary>
    private BlobClient GetBlobClientFromUrl(string fileUrl)
    {
        var (container, blobName) = ParseBlobUrl(fileUrl);
        
        if (!string.Equals(container, _containerName, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("URL container '{UrlContainer}' differs from configured '{ConfiguredContainer}', using URL container", container, _containerName);
            var urlContainerClient = _blobServiceClient.GetBlobContainerClient(container);
            return urlContainerClient.GetBlobClient(blobName);
        }
        return _containerClient.GetBlobClient(blobName);
    }

    /// <summary>
    /// Returns plain URLs, without SAS, for blobs under prefix in the default container, or for all
    /// blobs when prefix is null. A listing error gives an empty sequence, the same result as an
    /// empty container.
    /// </summary>
    public async Task<IEnumerable<string>> ListFilesAsync(string? prefix = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var fileUrls = new List<string>();
            var blobs = _containerClient.GetBlobsAsync(prefix: prefix, cancellationToken: cancellationToken);

            await foreach (var blobItem in blobs)
            {
                var blobClient = _containerClient.GetBlobClient(blobItem.Name);
                fileUrls.Add(blobClient.Uri.AbsoluteUri);
            }

            return fileUrls;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing files with prefix {Prefix}", prefix);
            return Enumerable.Empty<string>();
        }
    }

    /// <summary>
    /// Buffers the whole stream and stores it under
    /// uploads/organizations/{organizationId}/{category} with the thumbnail on by default, then
    /// returns the original's URL. A Result failure is turned back into an
    /// InvalidOperationException here.
    /// </summary>
    public async Task<string> UploadPhotoAsync(Stream fileStream, string fileName, string contentType, Guid organizationId, string category = "general")
    {
        // Use async MemoryStream reading to avoid blocking I/O
        byte[] fileData;
        if (fileStream is MemoryStream ms)
        {
            // ToArray copies the whole buffer regardless of Position, so a MemoryStream is
            // uploaded from its start. Other streams are copied from their current position.
            fileData = ms.ToArray();
        }
        else
        {
            using var buffer = new MemoryStream();
            await fileStream.CopyToAsync(buffer);
            fileData = buffer.ToArray();
        }
        var folder = $"uploads/organizations/{organizationId}/{category}";
        var result = await UploadFileAsync(fileData, fileName, contentType, folder);
        if (!result.IsSuccess || result.Value is null)
            throw new InvalidOperationException(result.Error ?? "Photo upload failed.");
        return result.Value.Url;
    }

    /// <summary>
    /// Same as DeleteFileAsync, without a cancellation token.
    /// </summary>
    public async Task<bool> DeletePhotoAsync(string fileUrl)
    {
        return await DeleteFileAsync(fileUrl);
    }

    /// <summary>
    /// Builds an unsigned URL locally, with no request, so the blob need not exist.
    /// </summary>
    public string GetPublicUrl(string blobName)
    {
        var blobClient = _containerClient.GetBlobClient(blobName);
        return blobClient.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Same as above for any container name; the container is neither checked nor created.
    /// </summary>
    public string GetPublicUrl(string containerName, string blobPath)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
        return containerClient.GetBlobClient(blobPath).Uri.AbsoluteUri;
    }

    /// <summary>
    /// Synchronous read-only signer that repeats the URL parsing inline. It returns the input
    /// unchanged for empty values, paths starting with '/', URLs already carrying 'sv=',
    /// unparseable URLs, clients without a shared key and any exception.
    /// </summary>
    public string GetSignedUrl(string fileUrl, int expirationHours = 1)
    {
        if (string.IsNullOrEmpty(fileUrl) || fileUrl.StartsWith("/"))
            return fileUrl;
        // 'sv=' marks an existing SAS query, so such URLs are passed through as they are.
        if (fileUrl.Contains("?sv=") || fileUrl.Contains("&sv="))
            return fileUrl;

        try
        {
            var uri = new Uri(fileUrl);
            // Unlike ParseBlobUrl, an 'uploads/' path without a leading slash reaches new Uri,
            // throws, and comes back unchanged from the catch after an error log.
            var segments = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Split('/', 3);

            string container, blobName;
            if (segments.Length >= 3 && segments[0] == "devstoreaccount1")
            {
                container = segments[1];
                blobName = segments[2];
            }
            else if (segments.Length >= 2)
            {
                container = segments[0];
                blobName = string.Join("/", segments.Skip(1));
            }
            else
            {
                _logger.LogWarning("Could not parse blob URL: {FileUrl}", fileUrl);
                return fileUrl;
            }

            // The container comes from the URL, not from configuration.
            var containerClient = _blobServiceClient.GetBlobContainerClient(container);
            var blobClient = containerClient.GetBlobClient(blobName);
            if (!blobClient.CanGenerateSasUri)
            {
                _logger.LogWarning("Cannot generate SAS URI for blob {BlobName} in container {Container}", blobName, container);
                return fileUrl;
            }

            // StartsOn backed off 5 minutes to absorb client/server clock skew.
            var builder = new BlobSasBuilder
            {
                BlobContainerName = container,
                BlobName = blobName,
                Resource = "b",
                StartsOn = DateTimeOffset.UtcNow.AddMinutes(-5),
                ExpiresOn = DateTimeOffset.UtcNow.AddHours(expirationHours)
            };
            // ExpiresOn counts from now, so the default of 1 hour gives about 65 minutes including
            // the earlier start.
            builder.SetPermissions(BlobSasPermissions.Read);

            return blobClient.GenerateSasUri(builder).ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating signed URL for {FileUrl}", fileUrl);
            return fileUrl;
        }
    }

    /// <summary>
    /// Counts every blob under uploads/organizations/{organizationId}/ in the default container.
    /// Thumbnails written beside photos by UploadPhotoAsync are therefore counted in TotalPhotos
    /// and in the sizes too. Listing errors propagate.
    /// </summary>
    public async Task<StorageStatistics> GetStorageStatisticsAsync(Guid organizationId)
    {
        var stats = new StorageStatistics
        {
            OrganizationId = organizationId,
            TotalPhotos = 0,
            TotalSizeBytes = 0,
            SizeByCategory = new Dictionary<string, long>()
        };

        var prefix = $"uploads/organizations/{organizationId}/";
        await foreach (var blobItem in _containerClient.GetBlobsAsync(prefix: prefix))
        {
            stats.TotalPhotos++;
            stats.TotalSizeBytes += blobItem.Properties.ContentLength ?? 0;

            // Names from UploadPhotoAsync look like
            // 'uploads/organizations/{org}/{category}/{guid}/{file}', so parts[3] is the category
            // segment. Its key starts at zero the first time it is seen.
            var parts = blobItem.Name.Split('/');
            if (parts.Length > 3)
            {
                var category = parts[3];
                if (!stats.SizeByCategory.ContainsKey(category))
                    stats.SizeByCategory[category] = 0;
                stats.SizeByCategory[category] += blobItem.Properties.ContentLength ?? 0;
            }

            // LastUploadDate ends as the latest creation time seen, in UTC. Blobs without a
            // creation time leave it as it is, and it stays null if no blob has one.
            if (blobItem.Properties.CreatedOn.HasValue)
            {
                if (!stats.LastUploadDate.HasValue ||
                    blobItem.Properties.CreatedOn.Value.UtcDateTime > stats.LastUploadDate.Value)
                {
                    stats.LastUploadDate = blobItem.Properties.CreatedOn.Value.UtcDateTime;
                }
            }
        }

        return stats;
    }

    /// <summary>
    /// Loads the whole blob into memory. Errors, including a missing blob, are logged and rethrown.
    /// </summary>
    public async Task<byte[]> DownloadBytesAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = GetBlobClientFromUrl(fileUrl);
            var response = await blobClient.DownloadContentAsync(cancellationToken);
            return response.Value.Content.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading file bytes {FileUrl}", fileUrl);
            throw;
        }
    }

    /// <summary>
    /// Any error is logged and reported as false, so false can mean either absent or unreachable.
    /// </summary>
    public async Task<bool> ExistsAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = GetBlobClientFromUrl(fileUrl);
            return await blobClient.ExistsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking file existence {FileUrl}", fileUrl);
            return false;
        }
    }

    /// <summary>
    /// Checks existence first so a missing blob returns null with a warning. The 404 catch still
    /// covers a blob deleted between the check and the download. Every other error also gives null,
    /// and no cancellation token is taken.
    /// </summary>
    public async Task<Stream?> TryDownloadFileAsync(string fileUrl)
    {
        try
        {
            var blobClient = GetBlobClientFromUrl(fileUrl);
            if (!await blobClient.ExistsAsync())
            {
                _logger.LogWarning("Blob does not exist: {FileUrl}", fileUrl);
                return null;
            }

            var response = await blobClient.DownloadStreamingAsync();
            return response.Value.Content;
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            _logger.LogWarning("Blob not found: {FileUrl}", fileUrl);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading file {FileUrl}", fileUrl);
            return null;
        }
    }

    /// <summary>
    /// The file lands at folder/GUID/fileName, or GUID/fileName when no folder is given.
    /// </summary>
    public async Task<string> UploadAsync(
        Stream stream,
        string fileName,
        string contentType,
        string folder,
        CancellationToken cancellationToken = default)
    {
        // Unlike UploadFileAsync, this has no error handling or logging, so failures reach the
        // caller. The stream is read from its current position.
        var blobName = string.IsNullOrEmpty(folder)
            ? $"{Guid.NewGuid()}/{fileName}"
            : $"{folder}/{Guid.NewGuid()}/{fileName}";
        var blobClient = _containerClient.GetBlobClient(blobName);
        await blobClient.UploadAsync(stream, new BlobUploadOptions { HttpHeaders = new BlobHttpHeaders { ContentType = contentType } }, cancellationToken);
        return blobClient.Uri.AbsoluteUri;
    }

    public async Task<bool> DeleteAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        return await DeleteFileAsync(fileUrl, cancellationToken);
    }

    /// <summary>
    /// Converts minutes to a TimeSpan and inherits GenerateSignedUrlAsync's fallback of returning
    /// the input URL.
    /// </summary>
    public async Task<string> GetSignedUrlAsync(string fileUrl, int expirationMinutes = 60, CancellationToken cancellationToken = default)
    {
        return await GenerateSignedUrlAsync(fileUrl, TimeSpan.FromMinutes(expirationMinutes), cancellationToken);
    }

    /// <summary>
    /// Only appends '.thumb.jpg' to the source URL. Width and height are not used, and nothing is
    /// downloaded, resized or checked for existence.
    /// </summary>
    public Task<string> GenerateThumbnailAsync(
        string sourceUrl,
        int width,
        int height,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(sourceUrl + ".thumb.jpg");
    }

    /// <summary>
    /// Starts a server-side copy into the default container under destinationFolder/GUID/fileName
    /// and returns the destination URL once the copy is accepted; the copy may still be pending
    /// then. Errors are logged and rethrown.
    /// </summary>
    public async Task<string> CopyAsync(
        string sourceUrl,
        string? destinationFolder,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var sourceBlobClient = GetBlobClientFromUrl(sourceUrl);
            // Only the last segment of the source blob name is kept, so 'a/b/c.jpg' copies as
            // '<new guid>/c.jpg' or 'dest/<new guid>/c.jpg'.
            var fileName = Path.GetFileName(ParseBlobUrl(sourceUrl).BlobName);
            var destBlobName = string.IsNullOrEmpty(destinationFolder)
                ? $"{Guid.NewGuid()}/{fileName}"
                : $"{destinationFolder}/{Guid.NewGuid()}/{fileName}";
            var destBlobClient = _containerClient.GetBlobClient(destBlobName);

            await destBlobClient.StartCopyFromUriAsync(sourceBlobClient.Uri, cancellationToken: cancellationToken);

            return destBlobClient.Uri.AbsoluteUri;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error copying file {SourceUrl} to folder {DestinationFolder}", sourceUrl, destinationFolder);
            throw;
        }
    }

    /// <summary>
    /// Downloads the source and shrinks it so neither side exceeds maxDimension. It encodes the
    /// result as JPEG at the given quality and uploads it beside the source as
    /// '&lt;blob&gt;.thumb.jpg', returning that URL. A missing blob, undecodable data or any
    /// exception gives null with a warning, never an exception.
    /// </summary>
    public async Task<string?> GenerateAndUploadThumbnailAsync(
        string sourceUrl,
        Guid organizationId,
        int maxDimension = 320,
        int quality = 85,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // TryDownloadFileAsync already turns missing blobs and errors into null. It takes no
            // cancellation token, so cancellation is only observed from the copy onward.
            var sourceStream = await TryDownloadFileAsync(sourceUrl);

            if (sourceStream == null)
            {
                _logger.LogWarning("Could not download source image for thumbnail: {SourceUrl}", sourceUrl);
                return null;
            }

            using var memStream = new MemoryStream();
            // The whole blob is buffered in memory, and the download stream is disposed as soon as
            // it has been copied.
            await sourceStream.CopyToAsync(memStream, cancellationToken);
            await sourceStream.DisposeAsync();
            memStream.Position = 0;

            using var skStream = new SKManagedStream(memStream);
            using var codec = SKCodec.Create(skStream);
            if (codec == null)
            {
                _logger.LogWarning("Could not decode image for thumbnail: {SourceUrl}", sourceUrl);
                return null;
            }

            using var original = SKBitmap.Decode(codec);
            if (original == null)
            {
                _logger.LogWarning("Could not decode bitmap for thumbnail: {SourceUrl}", sourceUrl);
                return null;
            }

            // This uses the same fit-inside rule as the upload path. With maxDimension 320, a
            // 1000x2000 image gets scale min(0.32, 0.16) = 0.16 and becomes 160x320; images
            // already within bounds keep their size.
            var scale = Math.Min((double)maxDimension / original.Width, (double)maxDimension / original.Height);
            var newWidth = original.Width;
            var newHeight = original.Height;
            if (scale < 1)
            {
                newWidth = (int)Math.Round(original.Width * scale);
                newHeight = (int)Math.Round(original.Height * scale);
            }

            using var resized = new SKBitmap(newWidth, newHeight, original.ColorType, original.AlphaType);
            var sampling = new SKSamplingOptions(SKFilterMode.Linear);
            original.ScalePixels(resized, sampling);

            using var image = SKImage.FromBitmap(resized);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            using var outStream = new MemoryStream();
            data.SaveTo(outStream);
            outStream.Position = 0;

            // The thumbnail goes to the container named in the source URL, which may differ from
            // the default, and replaces any earlier thumbnail with the same name.
            var (container, blobName) = ParseBlobUrl(sourceUrl);
            var thumbName = blobName + ".thumb.jpg";

            var containerClient = string.Equals(container, _containerName, StringComparison.OrdinalIgnoreCase)
                ? _containerClient
                : _blobServiceClient.GetBlobContainerClient(container);

            var thumbClient = containerClient.GetBlobClient(thumbName);
            await thumbClient.UploadAsync(outStream, new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders { ContentType = "image/jpeg" }
            }, cancellationToken);

            var thumbUrl = thumbClient.Uri.AbsoluteUri;
            _logger.LogDebug("Generated thumbnail for {SourceUrl}: {ThumbnailUrl}", sourceUrl, thumbUrl);
            return thumbUrl;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error generating thumbnail for {SourceUrl}", sourceUrl);
            return null;
        }
    }

    /// <summary>
    /// Returns the stream together with the blob's stored content type, or (null, null) for a 404.
    /// Every other error propagates without being logged here.
    /// </summary>
    public async Task<(Stream? Stream, string? ContentType)> DownloadWithContentTypeAsync(
        string fileUrl,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = GetBlobClientFromUrl(fileUrl);
            var response = await blobClient.DownloadStreamingAsync(cancellationToken: cancellationToken);
            return (response.Value.Content, response.Value.Details.ContentType);
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            _logger.LogWarning("Blob not found: {FileUrl}", fileUrl);
            return (null, null);
        }
    }

    /// <summary>
    /// Follows the same flow as UploadFileToPathAsync and also stores the given metadata on the
    /// blob. The dictionary is copied into the request, and a null metadata argument throws inside
    /// the try, so it comes back as a Failure.
    /// </summary>
    public async Task<Result<StorageUploadResult>> UploadFileWithMetadataAsync(
        byte[] fileData,
        string blobPath,
        string contentType,
        IReadOnlyDictionary<string, string> metadata,
        string? containerName = null,
        CancellationToken cancellationToken = default,
        bool overwrite = true)
    {
        if (fileData == null || fileData.Length == 0)
            return Result<StorageUploadResult>.Failure("File data must be non-empty.");
        if (string.IsNullOrWhiteSpace(blobPath))
            return Result<StorageUploadResult>.Failure("Blob path is required.");

        try
        {
            BlobContainerClient targetContainer;
            if (string.IsNullOrWhiteSpace(containerName) || string.Equals(containerName, _containerName, StringComparison.OrdinalIgnoreCase))
            {
                targetContainer = _containerClient;
            }
            else
            {
                targetContainer = _blobServiceClient.GetBlobContainerClient(containerName);
                await targetContainer.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
            }

            var blobClient = targetContainer.GetBlobClient(blobPath);
            using var ms = new MemoryStream(fileData, writable: false);
            var options = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders { ContentType = contentType },
                Metadata = new Dictionary<string, string>(metadata)
            };
            if (!overwrite)
                options.Conditions = new BlobRequestConditions { IfNoneMatch = Azure.ETag.All };

            await blobClient.UploadAsync(ms, options, cancellationToken);
            return Result<StorageUploadResult>.Success(new StorageUploadResult
            {
                Url = blobClient.Uri.AbsoluteUri,
                FileSize = fileData.Length,
                ContentType = contentType
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading bytes+metadata to {BlobPath} in {Container}", blobPath, containerName ?? _containerName);
            return Result<StorageUploadResult>.Failure($"Failed to upload to {blobPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists blobs in the chosen container, requesting metadata with each item, and maps them to
    /// StorageBlobInfo with plain URLs. Missing sizes become 0 and missing metadata an empty
    /// dictionary. Listing errors propagate.
    /// </summary>
    public async Task<IReadOnlyList<StorageBlobInfo>> ListBlobsWithMetadataAsync(
        string? prefix = null,
        string? containerName = null,
        CancellationToken cancellationToken = default)
    {
        var container = string.IsNullOrWhiteSpace(containerName) || string.Equals(containerName, _containerName, StringComparison.OrdinalIgnoreCase)
            ? _containerClient
            : _blobServiceClient.GetBlobContainerClient(containerName);

        var result = new List<StorageBlobInfo>();
        // BlobStates.None leaves out snapshots, versions and deleted blobs, so only current blobs
        // are returned.
        await foreach (var blobItem in container.GetBlobsAsync(
            traits: BlobTraits.Metadata, states: BlobStates.None, prefix: prefix, cancellationToken: cancellationToken))
        {
            result.Add(new StorageBlobInfo
            {
                Name = blobItem.Name,
                Url = container.GetBlobClient(blobItem.Name).Uri.AbsoluteUri,
                SizeBytes = blobItem.Properties.ContentLength ?? 0,
                LastModified = blobItem.Properties.LastModified,
                Metadata = blobItem.Metadata == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(blobItem.Metadata)
            });
        }
        return result;
    }
}
