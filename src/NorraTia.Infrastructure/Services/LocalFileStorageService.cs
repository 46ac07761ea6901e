/*
 * Stores files on the local disk under an uploads folder and returns URLs beginning with /uploads,
 * which the other methods map back to disk paths. Upload methods build a relative path, write the
 * bytes there, and build the URL with BuildPublicUrl. Download, delete, size and existence checks
 * reverse this through MapToPhysical. Images can get a JPEG thumbnail saved beside the original
 * with a .thumb.jpg suffix. Metadata uploads write a .meta.json sidecar that the blob listing
 * reads back and the statistics skip. The uploads root and the URL prefix are fixed at
 * construction, so the methods need no particular call order.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.IO;
using SkiaSharp;

namespace NorraTia.Infrastructure.Services;

public class LocalFileStorageService : IStorageService
{
    private readonly ILogger<LocalFileStorageService> _logger;
    private readonly string _uploadsRoot;
    /// <summary>
    /// Every URL this class returns starts with this prefix. MapToPhysical strips the matching
    /// "uploads" segment to get back to a path under _uploadsRoot.
    /// </summary>
    private readonly string _publicPrefix = "/uploads";

    public LocalFileStorageService(ILogger<LocalFileStorageService> logger, IWebHostEnvironment env, IConfiguration configuration)
    {
        _logger = logger;
        // WebRootPath is null when the app has no web root, so uploads then go under the content
        // root instead.
        var webRoot = env.WebRootPath ?? env.ContentRootPath;
        _uploadsRoot = Path.Combine(webRoot, "uploads");
        // Creating the root up front lets the listing and statistics methods walk it without a
        // missing-folder error on a fresh install.
        Directory.CreateDirectory(_uploadsRoot);
    }

    public async Task<string> UploadFileAsync(Stream fileStream, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        // Each upload gets its own GUID folder, so two uploads with the same file name never
        // overwrite each other.
        var folder = Guid.NewGuid().ToString();
        var fullFolder = Path.Combine(_uploadsRoot, folder);
        Directory.CreateDirectory(fullFolder);
        var sanitizedName = Sanitize(fileName);
        var filePath = Path.Combine(fullFolder, sanitizedName);

        await using (var outStream = File.Create(filePath))
        {
            // Copying starts at the stream's current position, and the output file is closed
            // before the URL is returned.
            await fileStream.CopyToAsync(outStream, cancellationToken);
        }

        return BuildPublicUrl(folder, sanitizedName);
    }

    public async Task<string> UploadFileAsync(byte[] fileData, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        // The byte array is wrapped in a stream so this overload can reuse the stream overload.
        using var ms = new MemoryStream(fileData);
        return await UploadFileAsync(ms, fileName, contentType, cancellationToken);
    }

    public async Task<Result<StorageUploadResult>> UploadFileAsync(
        byte[] fileData,
        string fileName,
        string contentType,
        string? folder,
        bool generateThumbnail = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A blank folder is replaced by a random GUID. A given folder is still nested one GUID
            // deeper, so repeated names in one folder stay apart.
            var safeFolder = !string.IsNullOrWhiteSpace(folder) ? folder : Guid.NewGuid().ToString();
            var fullFolder = Path.Combine(_uploadsRoot, safeFolder, Guid.NewGuid().ToString());
            Directory.CreateDirectory(fullFolder);

            var sanitizedName = Sanitize(fileName);

            // Write the original file
            var filePath = Path.Combine(fullFolder, sanitizedName);
            // The original is written before any thumbnail work, so a thumbnail failure still
            // leaves the upload in place and reported as a success.
            await File.WriteAllBytesAsync(filePath, fileData, cancellationToken);

            // Generate and save a thumbnail if requested for images
            string? thumbnailUrl = null;
            // Only image content types are decoded. The match ignores case, so "IMAGE/PNG" also
            // qualifies.
            if (generateThumbnail && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var ms = new MemoryStream(fileData);
                    using var skStream = new SKManagedStream(ms);
                    using var codec = SKCodec.Create(skStream);
                    if (codec != null)
                    {
                        using var bitmap = SKBitmap.Decode(codec);
                        if (bitmap != null)
                        {
                            var maxDim = 320;
                            var scaleX = (double)maxDim / bitmap.Width;
                            var scaleY = (double)maxDim / bitmap.Height;
                            // The smaller ratio keeps the aspect ratio. For example, 1280x960
                            // gives 0.25 and 0.333, so the scale is 0.25 and the thumbnail is
                            // 320x240.
                            var scale = Math.Min(scaleX, scaleY);

                            var newWidth = bitmap.Width;
                            var newHeight = bitmap.Height;

                            // Images already within 320 pixels on both sides (scale of 1 or more)
                            // keep their size and are only re-encoded. For example, 200x100 gives
                            // a scale of 1.6, so it stays 200x100.
                            if (scale < 1.0) 
                            {
                                newWidth = (int)Math.Round(bitmap.Width * scale);
                                newHeight = (int)Math.Round(bitmap.Height * scale);
                            }

                            using var resized = new SKBitmap(newWidth, newHeight, bitmap.ColorType, bitmap.AlphaType);
                            var samplingOptions = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
                            bitmap.ScalePixels(resized, samplingOptions);
                            
                            using var image = SKImage.FromBitmap(resized);
                            // JPEG at quality 85 is used whatever the source format, which is why
                            // the thumbnail name always ends in .jpg.
                            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);

                            var thumbName = $"{sanitizedName}.thumb.jpg";
                            var thumbPath = Path.Combine(fullFolder, thumbName);
                            // File.Create overwrites any existing thumbnail with the same name in
                            // this folder.
                            using var thumbStream = File.Create(thumbPath);
                            data.SaveTo(thumbStream);
                            
                            // The URL folder is the caller's folder plus the GUID folder name,
                            // matching where the original and the thumbnail were written.
                            thumbnailUrl = BuildPublicUrl(Path.Combine(safeFolder, Path.GetFileName(fullFolder)), thumbName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A decode or encode failure is only logged. thumbnailUrl stays null and the
                    // upload still returns success.
                    _logger.LogWarning(ex, "Local thumbnail generation failed for {FileName}", fileName);
                }
            }

            var url = BuildPublicUrl(Path.Combine(safeFolder, Path.GetFileName(fullFolder)), sanitizedName);

            return Result<StorageUploadResult>.Success(new StorageUploadResult
            {
                Url = url,
                ThumbnailUrl = thumbnailUrl,
                FileSize = fileData.Length,
                ContentType = contentType
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local upload failed for {FileName}", fileName);
            // Failures from directory creation or the file write come back as a Failure result
            // instead of an exception.
            return Result<StorageUploadResult>.Failure($"Local upload failed: {ex.Message}");
        }
    }

    public async Task<Result<StorageUploadResult>> UploadFileToPathAsync(
        byte[] fileData,
        string blobPath,
        string contentType,
        string? containerName = null,
        CancellationToken cancellationToken = default,
        bool overwrite = true)
    {
        // Bad input is rejected as a Failure result before anything touches the disk, and nothing
        // is logged.
        if (fileData == null || fileData.Length == 0)
            return Result<StorageUploadResult>.Failure("File data must be non-empty.");
        if (string.IsNullOrWhiteSpace(blobPath))
            return Result<StorageUploadResult>.Failure("Blob path is required.");

        try
        {
            // A supplied container name becomes the leading folder under the uploads root.
            var fullRelative = string.IsNullOrWhiteSpace(containerName)
                ? blobPath
                : (containerName!.TrimEnd('/') + "/" + blobPath.TrimStart('/'));

            var safeRelative = fullRelative.Replace('\\', '/');
            var localPath = Path.Combine(_uploadsRoot, safeRelative.Replace('/', Path.DirectorySeparatorChar));
            var parentDir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(parentDir))
                Directory.CreateDirectory(parentDir);

            // The parent folder has already been created by this point, so a refused write can
            // still leave an empty folder behind.
            if (!overwrite && File.Exists(localPath))
                return Result<StorageUploadResult>.Failure($"Blob already exists: {safeRelative}");

            await File.WriteAllBytesAsync(localPath, fileData, cancellationToken);

            // The URL keeps the container folder, so MapToPhysical later resolves it to the same
            // file.
            var url = BuildPublicUrl(safeRelative);

            return Result<StorageUploadResult>.Success(new StorageUploadResult
            {
                Url = url,
                ThumbnailUrl = null,
                FileSize = fileData.Length,
                ContentType = contentType
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local upload to path {BlobPath} (container {Container}) failed", blobPath, containerName ?? "<default>");
            return Result<StorageUploadResult>.Failure($"Local upload failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Errors, including URLs outside /uploads, are logged and rethrown. The caller owns the
    /// returned stream and must dispose it.
    /// </summary>
    public Task<Stream> DownloadFileAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var physicalPath = MapToPhysical(fileUrl);
            return Task.FromResult<Stream>(File.OpenRead(physicalPath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local download failed for {Url}", fileUrl);
            throw;
        }
    }

    /// <summary>
    /// Returns true only when a file existed and was removed. A missing file, an invalid URL or a
    /// failed delete all return false.
    /// </summary>
    public Task<bool> DeleteFileAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var physicalPath = MapToPhysical(fileUrl);
            if (File.Exists(physicalPath))
            {
                File.Delete(physicalPath);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local delete failed for {Url}", fileUrl);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns the number of files deleted one by one. If the folder is missing, or an error
    /// happens first, the count stays at 0.
    /// </summary>
    public Task<int> DeleteFolderAsync(string folderPrefix, CancellationToken cancellationToken = default)
    {
        var count = 0;
        try
        {
            var fullPath = Path.Combine(_uploadsRoot, folderPrefix.Replace('/', Path.DirectorySeparatorChar));
            if (Directory.Exists(fullPath))
            {
                // Files are deleted individually so each one can be counted and a single failure
                // only logs a warning.
                foreach (var file in Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(file);
                        count++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete file {File}", file);
                    }
                }
                // The recursive delete removes the emptied subfolders and any files left over. If
                // it throws, the outer catch logs it and the count so far is still returned.
                Directory.Delete(fullPath, true);
                _logger.LogInformation("Deleted folder {Folder} with {Count} files", fullPath, count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local delete folder failed for {Prefix}", folderPrefix);
        }
        return Task.FromResult(count);
    }

    /// <summary>
    /// The URL comes back unchanged and the expiration is ignored, because local files are served
    /// directly from /uploads.
    /// </summary>
    public Task<string> GenerateSignedUrlAsync(string fileUrl, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        // For local storage, just return the public URL (no expiration support)
        return Task.FromResult(fileUrl);
    }

    public Task<long> GetFileSizeAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var physicalPath = MapToPhysical(fileUrl);
            var fi = new FileInfo(physicalPath);
            // A missing file and an invalid URL (caught below) both report a size of 0.
            return Task.FromResult(fi.Exists ? fi.Length : 0L);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local get size failed for {Url}", fileUrl);
            return Task.FromResult(0L);
        }
    }

    public Task<IEnumerable<string>> ListFilesAsync(string? prefix = null, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!Directory.Exists(_uploadsRoot))
                return Task.FromResult(Enumerable.Empty<string>());

            // The query is deferred, so the directory walk runs when the caller enumerates the
            // result, not inside this method.
            var relativePaths = Directory.EnumerateFiles(_uploadsRoot, "*", SearchOption.AllDirectories)
                .Select(f => Relativize(f).Replace(Path.DirectorySeparatorChar, '/'));

            if (prefix != null)
                relativePaths = relativePaths.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            return Task.FromResult(relativePaths.Select(p => BuildPublicUrl(p)));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local list files failed for prefix {Prefix}", prefix);
            return Task.FromResult(Enumerable.Empty<string>());
        }
    }

    public Task<bool> ExistsAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            // An invalid URL throws inside MapToPhysical and is reported as not existing, not as
            // an error to the caller.
            var physicalPath = MapToPhysical(fileUrl);
            return Task.FromResult(File.Exists(physicalPath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local exists check failed for {Url}", fileUrl);
            return Task.FromResult(false);
        }
    }

    public string BuildActivityMediaBlobPath(Guid organizationId, Guid userId, Guid activityId, string fileName)
    {
        // For local storage, the folder structure mimics what we'd put in Azure
        var sanitized = Sanitize(fileName);
        // Only the file name is sanitized. The GUIDs are used in their default hyphenated form.
        return $"org/{organizationId}/user/{userId}/activities/{activityId}/media/{sanitized}";
    }

    /// <summary>
    /// No write token is created here. The blob's public URL is returned directly, and the expiry
    /// is ignored.
    /// </summary>
    public Task<string> CreateWriteSasAsync(string blobPath, TimeSpan expiry, CancellationToken cancellationToken = default)
    {
        // For local storage, return the public upload URL directly
        return Task.FromResult(GetPublicUrl(blobPath));
    }

    public string GetPublicUrl(string blobPath)
    {
        // The blob path is used as given. A leading slash produces a double slash after /uploads.
        return $"{_publicPrefix}/{blobPath}".Replace("\\", "/");
    }

    public string GetPublicUrl(string containerName, string blobPath)
    {
        // Local mode has no container abstraction; treat containerName as a leading
        // path and route through the same /uploads/ URL prefix as the default.
        if (string.IsNullOrWhiteSpace(containerName))
        {
            return GetPublicUrl(blobPath);
        }
        // Either separator is trimmed at the join, so "media\" and "/a.png" give
        // "/uploads/media/a.png".
        var folded = containerName.TrimEnd('/', '\\') + "/" + blobPath.TrimStart('/', '\\');
        return $"{_publicPrefix}/{folded}".Replace("\\", "/");
    }

    /// <summary>
    /// The URL comes back unchanged and the expiration hours are ignored.
    /// </summary>
    public string GetSignedUrl(string fileUrl, int expirationHours = 1)
    {
        // For local storage, return the public URL (no expiration)
        return fileUrl;
    }

    public async Task<string> UploadPhotoAsync(Stream fileStream, string fileName, string contentType, Guid organizationId, string category = "general")
    {
        byte[] fileData;
        if (fileStream is MemoryStream memoryStream)
        {
            // ToArray copies the whole buffer, whatever the stream's current position.
            fileData = memoryStream.ToArray();
        }
        else
        {
            using var buffer = new MemoryStream();
            await fileStream.CopyToAsync(buffer);
            fileData = buffer.ToArray();
        }
        
        // This path lives inside the uploads root, so files end up in
        // uploads/uploads/organizations/..., which is the folder GetStorageStatisticsAsync walks.
        // The folder overload also adds a GUID subfolder.
        var folder = $"uploads/organizations/{organizationId}/{category}";
        var result = await UploadFileAsync(fileData, fileName, contentType, folder);
        // The Result-based upload is turned into an exception, so callers of this method get
        // either a URL or a throw.
        if (!result.IsSuccess || result.Value == null)
            throw new InvalidOperationException(result.Error ?? "Photo upload failed.");
        return result.Value.Url;
    }

    public Task<bool> DeletePhotoAsync(string fileUrl)
    {
        // Photos are deleted like any other file, so a thumbnail beside the photo is not removed.
        return DeleteFileAsync(fileUrl);
    }

    public async Task<Stream?> TryDownloadFileAsync(string fileUrl)
    {
        // Checking first turns a missing file or an invalid URL into null instead of an exception
        // from DownloadFileAsync.
        if (!await ExistsAsync(fileUrl))
            return null;
        return await DownloadFileAsync(fileUrl);
    }

    public async Task<byte[]> DownloadBytesAsync(string fileUrl, CancellationToken cancellationToken = default)
    {
        // There is no catch here, so a missing file or an invalid URL throws to the caller.
        var physicalPath = MapToPhysical(fileUrl);
        return await File.ReadAllBytesAsync(physicalPath, cancellationToken);
    }

    public async Task<string> CopyAsync(string sourceUrl, string? destinationFolder, CancellationToken cancellationToken = default)
    {
        var sourcePath = MapToPhysical(sourceUrl);
        var fileName = Path.GetFileName(sourcePath);

        // The copy always lands in a fresh GUID folder and keeps the source file name. For
        // example, destination "archive" gives "/uploads/archive/{guid}/photo.png".
        var destFolder = string.IsNullOrEmpty(destinationFolder)
            ? Guid.NewGuid().ToString()
            : Path.Combine(destinationFolder, Guid.NewGuid().ToString());
        var destFullFolder = Path.Combine(_uploadsRoot, destFolder.Replace('/', Path.DirectorySeparatorChar));

        Directory.CreateDirectory(destFullFolder);
        var destPath = Path.Combine(destFullFolder, fileName);
        // The copy itself runs synchronously. Overwrite hardly matters because the destination
        // folder is new.
        File.Copy(sourcePath, destPath, overwrite: true);

        await Task.CompletedTask;
        // Path.Combine may have used the platform separator, so it is turned back into forward
        // slashes for the URL.
        return BuildPublicUrl(destFolder.Replace(Path.DirectorySeparatorChar, '/'), fileName);
    }

    public Task<StorageStatistics> GetStorageStatisticsAsync(Guid organizationId)
    {
        // Local stats: walk the organization folder and sum sizes by category
        var stats = new StorageStatistics
        {
            OrganizationId = organizationId,
            TotalPhotos = 0,
            TotalSizeBytes = 0,
            SizeByCategory = new Dictionary<string, long>()
        };

        // The extra "uploads" segment matches the folder that UploadPhotoAsync passes, which sits
        // inside the uploads root.
        var orgFolder = Path.Combine(_uploadsRoot, "uploads", "organizations", organizationId.ToString());
        if (!Directory.Exists(orgFolder))
            return Task.FromResult(stats);

        foreach (var file in Directory.EnumerateFiles(orgFolder, "*", SearchOption.AllDirectories))
        {
            // Skip metadata sidecar and thumbnail files
            if (file.EndsWith(".meta.json", StringComparison.OrdinalIgnoreCase)) continue;
            if (file.EndsWith(".thumb.jpg", StringComparison.OrdinalIgnoreCase)) continue;
            var fi = new FileInfo(file);
            // A file can disappear between enumeration and this check, and such a file is skipped.
            if (!fi.Exists) continue;

            stats.TotalPhotos += 1;
            stats.TotalSizeBytes += fi.Length;

            // File's direct category (first segment after org folder)
            var relative = Path.GetRelativePath(orgFolder, file).Replace(Path.DirectorySeparatorChar, '/');
            var segments = relative.Split('/');
            // The first segment is the category, for example "general" from
            // "general/{guid}/a.png". Files directly in the organization folder count toward the
            // totals but toward no category.
            if (segments.Length > 1)
            {
                var category = segments[0];
                if (!stats.SizeByCategory.ContainsKey(category))
                    stats.SizeByCategory[category] = 0;
                stats.SizeByCategory[category] += fi.Length;
            }

            var modified = fi.LastWriteTimeUtc;
            // The most recent write time of any counted file becomes the last upload date. It
            // stays null when no files were counted.
            if (!stats.LastUploadDate.HasValue || modified > stats.LastUploadDate.Value)
                stats.LastUploadDate = modified;
        }

        return Task.FromResult(stats);
    }

    public async Task<string?> GenerateAndUploadThumbnailAsync(
        string sourceUrl,
        Guid organizationId,
        int maxDimension = 320,
        int quality = 85,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // MapToPhysical throws for a URL outside /uploads, which the catch below turns into
            // null.
            var sourcePath = MapToPhysical(sourceUrl);
            if (!File.Exists(sourcePath))
            {
                _logger.LogWarning("Could not find source image for thumbnail: {SourceUrl}", sourceUrl);
                return null;
            }

            var bytes = await File.ReadAllBytesAsync(sourcePath, cancellationToken);

            // Decode the original image
            using var ms = new MemoryStream(bytes, writable: false);
            using var skStream = new SKManagedStream(ms);
            using var codec = SKCodec.Create(skStream);
            // SKCodec.Create returns null for data it cannot recognise as an image, so unsupported
            // files end here without an exception.
            if (codec == null)
            {
                _logger.LogWarning("Could not decode image for thumbnail: {SourceUrl}", sourceUrl);
                return null;
            }

            using var bitmap = SKBitmap.Decode(codec);
            if (bitmap == null) 
            {
                _logger.LogWarning("Could not decode bitmap for thumbnail: {SourceUrl}", sourceUrl);
                return null;
            }

            // Calculate scale to fit within maxDimension
            var scaleX = (double)maxDimension / bitmap.Width;
            var scaleY = (double)maxDimension / bitmap.Height;
            var scale = Math.Min(scaleX, scaleY);

            var newWidth = bitmap.Width;
            var newHeight = bitmap.Height;

            // Same fit-inside rule as the upload thumbnail: 1000x500 with maxDimension 320 gives a
            // scale of 0.32 and a size of 320x160, while smaller images keep their size.
            if (scale < 1.0) 
            {
                newWidth = (int)Math.Round(bitmap.Width * scale);
                newHeight = (int)Math.Round(bitmap.Height * scale);
            }

            // Resize bitmap normally
            using var resized = new SKBitmap(newWidth, newHeight, bitmap.ColorType, bitmap.AlphaType);
            var samplingOptions = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
            bitmap.ScalePixels(resized, samplingOptions);

            // Encode to JPEG for compact thumbnails
            using var image = SKImage.FromBitmap(resized);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);

            // The thumbnail sits beside the source with a suffix, so its URL is simply the source
            // URL plus the same suffix.
            var thumbLocalPath = sourcePath + ".thumb.jpg";
            await using (var outStream = File.Create(thumbLocalPath))
                data.SaveTo(outStream);

            return sourceUrl + ".thumb.jpg";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Local thumbnail generation failed for {SourceUrl}", sourceUrl);
            return null;
        }
    }

    public Task<(Stream? Stream, string ContentType)> DownloadWithContentTypeAsync(
        string fileUrl,
        CancellationToken cancellationToken = default)
    {
        // MapToPhysical is not wrapped in a try, so an invalid URL throws, while a missing file
        // returns a null stream with a null content type.
        var physicalPath = MapToPhysical(fileUrl);
        if (!File.Exists(physicalPath))
            return Task.FromResult<(Stream?, string)>((null, null!));

        var stream = File.OpenRead(physicalPath);
        // The type is inferred from the file extension, because no content type is stored on disk.
        var contentType = InferContentType(physicalPath);
        return Task.FromResult<(Stream?, string)>((stream, contentType));
    }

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
            // Everything lives under the configured uploads root. When a container name
            // is supplied, it is prepended to the blobPath as a leading folder, mirroring
            // how Azure Blob Storage scopes blobs by container.
            var fullRelative = string.IsNullOrWhiteSpace(containerName)
                ? blobPath
                : (containerName!.TrimEnd('/') + "/" + blobPath.TrimStart('/'));

            var safeRelative = fullRelative.Replace('\\', '/');
            var localPath = Path.Combine(_uploadsRoot, safeRelative.Replace('/', Path.DirectorySeparatorChar));
            var parentDir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(parentDir))
                Directory.CreateDirectory(parentDir);

            // An existing blob is refused before either the file or its sidecar is written.
            if (!overwrite && File.Exists(localPath))
                return Result<StorageUploadResult>.Failure($"Blob already exists: {safeRelative}");

            await File.WriteAllBytesAsync(localPath, fileData, cancellationToken);

            // Write metadata sidecar so we can list it back without an extra service.
            var metaPath = localPath + ".meta.json";
            // Null metadata is written as an empty JSON object, so every upload through this
            // method leaves a sidecar that parses.
            var sidecar = System.Text.Json.JsonSerializer.Serialize(metadata ?? new Dictionary<string, string>());
            await File.WriteAllTextAsync(metaPath, sidecar, cancellationToken);

            var url = BuildPublicUrl(safeRelative);

            return Result<StorageUploadResult>.Success(new StorageUploadResult
            {
                Url = url,
                ThumbnailUrl = null,
                FileSize = fileData.Length,
                ContentType = contentType
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local upload+metadata to {BlobPath} (container {Container}) failed", blobPath, containerName ?? "<default>");
            return Result<StorageUploadResult>.Failure($"Local upload failed: {ex.Message}");
        }
    }

    public Task<IReadOnlyList<StorageBlobInfo>> ListBlobsWithMetadataAsync(
        string? prefix = null,
        string? containerName = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<StorageBlobInfo>();
        // A container name becomes a folder under the root, the same way the upload methods fold
        // it into the path.
        var startFolder = string.IsNullOrWhiteSpace(containerName)
            ? _uploadsRoot
            : Path.Combine(_uploadsRoot, containerName!.Replace('/', Path.DirectorySeparatorChar));

        if (!Directory.Exists(startFolder))
            return Task.FromResult<IReadOnlyList<StorageBlobInfo>>(results);

        foreach (var file in Directory.EnumerateFiles(startFolder, "*", SearchOption.AllDirectories))
        {
            // Sidecars are not reported as blobs, but thumbnails are.
            if (file.EndsWith(".meta.json", StringComparison.OrdinalIgnoreCase)) continue;

            var relativeFromRoot = Path.GetRelativePath(_uploadsRoot, file).Replace(Path.DirectorySeparatorChar, '/');
            // When a container is supplied, strip the leading container folder so prefix
            // matching applies to the path *inside* the container — same semantics as Azure.
            var blobName = string.IsNullOrWhiteSpace(containerName)
                ? relativeFromRoot
                : Path.GetRelativePath(startFolder, file).Replace(Path.DirectorySeparatorChar, '/');

            // A blank prefix matches everything. Otherwise the match ignores case.
            if (!string.IsNullOrWhiteSpace(prefix) &&
                !blobName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var fi = new FileInfo(file);

            IReadOnlyDictionary<string, string> meta = new Dictionary<string, string>();
            var metaPath = file + ".meta.json";
            if (File.Exists(metaPath))
            {
                try
                {
                    var text = File.ReadAllText(metaPath);
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(text);
                    // A sidecar that is missing, unreadable or JSON null leaves the metadata
                    // empty. Read errors are logged as warnings.
                    if (parsed != null) meta = parsed;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to read metadata sidecar {MetaPath}", metaPath);
                }
            }

            results.Add(new StorageBlobInfo
            {
                Name = blobName,
                Url = BuildPublicUrl(relativeFromRoot),
                SizeBytes = fi.Length,
                LastModified = fi.LastWriteTimeUtc,
                Metadata = meta
            });
        }

        return Task.FromResult<IReadOnlyList<StorageBlobInfo>>(results);
    }

    // Map content type by file extension.
    private static string InferContentType(string path)
    {
        // The extension is lowercased, so ".JPG" and ".jpg" map alike. Unknown or missing
        // extensions fall through to application/octet-stream.
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf",
            ".json" => "application/json",
            ".csv" => "text/csv",
            ".txt" => "text/plain",
            ".htm" or ".html" => "text/html",
            ".xml" => "application/xml",
            ".zip" => "application/zip",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Leading separators are trimmed to avoid a double slash, and backslashes become slashes. For
    /// example, folder "a\b" and "f.png" give "/uploads/a/b/f.png".
    /// </summary>
    private string BuildPublicUrl(string folder, string fileName)
        => $"{_publicPrefix}/{folder.TrimStart('/', '\\')}/{fileName}".Replace("\\", "/");

    private string BuildPublicUrl(string relative)
        => $"{_publicPrefix}/{relative.TrimStart('/', '\\')}".Replace("\\", "/");

    private string Relativize(string fullPath)
    {
        return Path.GetRelativePath(_uploadsRoot, fullPath);
    }

    private string MapToPhysical(string fileUrl)
    {
        // Accept "/uploads/folder/file.ext" or "uploads/folder/file.ext"
        var p = fileUrl.TrimStart('/');
        // Both "/uploads/x/f.png" and "uploads/x/f.png" pass. Anything else throws, and each
        // caller chooses whether to catch that.
        if (!p.StartsWith("uploads", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Invalid local file URL.");

        // The segment after "uploads" is appended to the root. For example, "/uploads/abc/f.png"
        // maps to {root}/abc/f.png on disk.
        var relative = p.Substring("uploads".Length).TrimStart('/');
        return Path.Combine(_uploadsRoot, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    private static string Sanitize(string name)
    {
        // The platform decides which characters count as invalid, so the first pass removes
        // different characters on Windows and on Linux.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // Also sanitize additional dangerous characters
        foreach (var c in new[] { '<', '>', '?', '*', '|', '"', ':', ';', '&', '$', '`', '\'' })
            name = name.Replace(c, '_');
        // An empty or all-replaced name is returned as it is. The result is used as a single path
        // segment.
        return name;
    }
}
