/*
 * Stores and manages DPP template assets. File bytes go to blob storage through IStorageService,
 * and a DppAsset row in the tenant database records each blob's URL, size, MIME type and folder.
 * UploadFromUrlAsync, UploadFromBase64Async and CopyAsync each turn their input into a stream and
 * pass it to UploadAsync, which uploads the blob before it saves the row. Asset reads, signed
 * URLs, moves and deletes first find the row through GetAssetAsync, which hides rows whose
 * DeletedAt is set. Folders are separate rows that assets point to through FolderId.
 */
using NorraTia.Application.DTOs.Dpp;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Core;

/// <summary>
/// Service for managing DPP template digital assets.
/// </summary>
public class DppAssetStorageService : IDppAssetStorageService
{
    private readonly TenantDbContext _dbContext;
    private readonly IStorageService _storageService;
    private readonly ILogger<DppAssetStorageService> _logger;
    /// <summary>
    /// Uploads go to this container and error messages name it; downloads, signed URLs and deletes
    /// use the stored BlobUrl instead.
    /// </summary>
    private const string ContainerName = "dpp-assets";

    public DppAssetStorageService(
        TenantDbContext dbContext,
        IStorageService storageService,
        ILogger<DppAssetStorageService> logger)
    {
        _dbContext = dbContext;
        _storageService = storageService;
        _logger = logger;
    }

    /// <summary>
    /// Buffers the whole stream in memory, uploads it with metadata, then creates and saves the row
    /// under the same Guid used in the blob path. An upload failure throws before anything reaches
    /// the database.
    /// </summary>
    public async Task<DppAsset> UploadAsync(Stream content, string fileName, DppAssetType assetType,
        Guid organizationId, DppAssetCategory category = DppAssetCategory.Other,
        CancellationToken cancellationToken = default)
    {
        var assetId = Guid.NewGuid();
        var extension = Path.GetExtension(fileName);
        // Puts the organization first and the new asset id second, so "logo.png" for organization
        // O gives "O/{assetId}.png". A name with no extension gives a path with none.
        var blobPath = $"{organizationId}/{assetId}{extension}";
        var mimeType = GetMimeType(fileName);
        
        // Upload to blob storage using IStorageService
        // Read stream to byte array for upload
        byte[] bytes;
        // The stream is copied to a byte array because the storage call takes bytes. Memory use
        // grows with file size.
        using (var buffer = new MemoryStream())
        {
            await content.CopyToAsync(buffer, cancellationToken);
            bytes = buffer.ToArray();
        }
        
        // Keeps the full original file name, extension included, alongside the organization and
        // type.
        var metadata = new Dictionary<string, string>
        {
            { "organizationId", organizationId.ToString() },
            { "originalFileName", fileName },
            { "assetType", assetType.ToString() }
        };
        
        var uploadResult = await _storageService.UploadFileWithMetadataAsync(
            bytes,
            blobPath,
            mimeType,
            metadata,
            ContainerName,
            cancellationToken);

        // A successful result with a null Value is also treated as a failure, because the row
        // needs the returned Url and FileSize.
        if (!uploadResult.IsSuccess || uploadResult.Value == null)
        {
            // If upload failed, we can't create the asset in DB
            throw new InvalidOperationException($"Failed to upload DPP asset to {ContainerName}/{blobPath}: {uploadResult.Error}");
        }

        // The display name drops the extension ("logo.png" becomes "logo"), while the full name is
        // kept as the file name.
        var asset = DppAsset.Create(
            organizationId,
            Path.GetFileNameWithoutExtension(fileName),
            assetType,
            category,
            uploadResult.Value.Url,
            fileName,
            uploadResult.Value.FileSize,
            mimeType);

        // Keep the asset ID consistent with the blob path
        asset.OverrideId(assetId, null);

        _dbContext.Set<DppAsset>().Add(asset);

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Uploaded asset {AssetId} for organization {OrganizationId}", asset.Id, organizationId);

        return asset;
    }

    /// <summary>
    /// Downloads the resource into a stream and uploads it through UploadAsync. The file name, and
    /// so the MIME type, comes from the last segment of the URL path.
    /// </summary>
    public async Task<DppAsset> UploadFromUrlAsync(string url, DppAssetType assetType, Guid organizationId,
        DppAssetCategory category = DppAssetCategory.Other,
        CancellationToken cancellationToken = default)
    {
        // A relative or malformed URL throws here. Any scheme other than http or https is rejected
        // before a connection opens.
        var sourceUri = new Uri(url, UriKind.Absolute);
        if (sourceUri.Scheme != Uri.UriSchemeHttp && sourceUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException($"Unsupported URL scheme '{sourceUri.Scheme}'", nameof(url));

        // Download the file first
        using var httpClient = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = ConnectToPublicAddressAsync
        });
        // Every connection this handler opens, including one made after a redirect, goes through
        // ConnectToPublicAddressAsync. A non-success status then throws on the next line.
        using var response = await httpClient.GetAsync(sourceUri, cancellationToken);
        response.EnsureSuccessStatusCode();

        // A URL ending in "/" has no file name, so a generated name is used. It has no extension
        // and maps to application/octet-stream.
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        if (string.IsNullOrEmpty(fileName))
            fileName = $"downloaded_{Guid.NewGuid()}";

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);

        return await UploadAsync(stream, fileName, assetType, organizationId, category, cancellationToken);
    }

    public async Task<DppAsset> UploadFromBase64Async(string base64Content, string fileName,
        DppAssetType assetType, Guid organizationId, DppAssetCategory category = DppAssetCategory.Other,
        CancellationToken cancellationToken = default)
    {
        // Invalid base64 throws a FormatException before any upload is attempted.
        var bytes = Convert.FromBase64String(base64Content);
        using var stream = new MemoryStream(bytes);

        return await UploadAsync(stream, fileName, assetType, organizationId, category, cancellationToken);
    }

    /// <summary>
    /// Throws when the row is missing, deleted or has no blob. The caller owns the returned stream
    /// and must dispose it.
    /// </summary>
    public async Task<Stream> DownloadAsync(Guid assetId, CancellationToken cancellationToken = default)
    {
        var asset = await GetAssetAsync(assetId, cancellationToken)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        var stream = await _storageService.DownloadFileAsync(asset.BlobUrl, cancellationToken);
        if (stream == null)
        {
             throw new InvalidOperationException($"Blob missing for DPP asset {assetId} at {asset.BlobUrl}");
        }
        return stream;
    }

    /// <summary>
    /// Reads the whole blob into memory. CopyAsync and ExtractMetadataAsync use it to get a
    /// seekable copy.
    /// </summary>
    public async Task<byte[]> DownloadBytesAsync(Guid assetId, CancellationToken cancellationToken = default)
    {
        using var stream = await DownloadAsync(assetId, cancellationToken);
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream, cancellationToken);
        return memoryStream.ToArray();
    }

    public async Task<string> GetPublicUrlAsync(Guid assetId, TimeSpan? expiry = null,
        CancellationToken cancellationToken = default)
    {
        var asset = await GetAssetAsync(assetId, cancellationToken)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        // Without an expiry the signed URL is valid for one hour.
        return await _storageService.GenerateSignedUrlAsync(
            asset.BlobUrl,
            expiry ?? TimeSpan.FromHours(1),
            cancellationToken);
    }

    /// <summary>
    /// Returns the stored thumbnail URL when there is one. Otherwise it returns a signed URL for
    /// the original file that is valid for 24 hours.
    /// </summary>
    public async Task<string?> GetThumbnailUrlAsync(Guid assetId, int width, int height,
        CancellationToken cancellationToken = default)
    {
        var asset = await GetAssetAsync(assetId, cancellationToken)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        // If we have a generated thumbnail property, return it
        if (!string.IsNullOrEmpty(asset.ThumbnailUrl))
            return asset.ThumbnailUrl;

        // Otherwise return original URL (would need image processing service for resize)
        return await GetPublicUrlAsync(assetId, TimeSpan.FromHours(24), cancellationToken);
    }

    public async Task<DppAsset> CopyAsync(Guid assetId, Guid? targetFolderId,
        string? newName = null, CancellationToken cancellationToken = default)
    {
        var sourceAsset = await GetAssetAsync(assetId, cancellationToken)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        var content = await DownloadBytesAsync(assetId, cancellationToken);
        using var stream = new MemoryStream(content);

        // The default name keeps the source extension, so Name "logo" with FileName "logo.png"
        // gives "Copy of logo.png", stored as name "Copy of logo". A newName without an extension
        // gets an extension-less blob and the octet-stream type.
        var newAsset = await UploadAsync(
            stream,
            newName ?? $"Copy of {sourceAsset.Name}{Path.GetExtension(sourceAsset.FileName)}",
            sourceAsset.AssetType,
            sourceAsset.OrganizationId,
            sourceAsset.Category,
            cancellationToken);

        // UploadAsync has already saved the new row, so the folder change needs the second
        // SaveChangesAsync below. Without a target folder the copy keeps whatever folder
        // UploadAsync gave it.
        if (targetFolderId.HasValue)
        {
            newAsset.MoveToFolder(targetFolderId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        return newAsset;
    }

    /// <summary>
    /// Only the row changes. The blob path contains no folder, so nothing moves in storage.
    /// </summary>
    public async Task<DppAsset> MoveAsync(Guid assetId, Guid targetFolderId,
        CancellationToken cancellationToken = default)
    {
        var asset = await GetAssetAsync(assetId, cancellationToken)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        asset.MoveToFolder(targetFolderId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return asset;
    }

    /// <summary>
    /// The blob is removed first and the row is then marked deleted. After this, GetAssetAsync no
    /// longer finds the asset, so a repeated call throws "not found".
    /// </summary>
    public async Task DeleteAsync(Guid assetId, CancellationToken cancellationToken = default)
    {
        var asset = await GetAssetAsync(assetId, cancellationToken)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        // Delete from blob storage
        await _storageService.DeleteFileAsync(asset.BlobUrl, cancellationToken);

        // Soft delete from database (BaseEntity supports this)
        asset.DeletedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Deleted asset {AssetId}", assetId);
    }

    /// <summary>
    /// Uses the stored file name to choose the MIME type, or "unknown" when it is null, which falls
    /// to application/octet-stream.
    /// </summary>
    public async Task<AssetMetadata> ExtractMetadataAsync(Guid assetId, CancellationToken cancellationToken = default)
    {
        var asset = await GetAssetAsync(assetId, cancellationToken)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        // Download and analyze
        var content = await DownloadBytesAsync(assetId, cancellationToken);
        using var stream = new MemoryStream(content);

        return await ExtractMetadataFromStreamAsync(stream, asset.FileName ?? "unknown", asset.AssetType, cancellationToken);
    }

    public Task<AssetMetadata> ExtractMetadataFromStreamAsync(Stream content, string fileName,
        DppAssetType assetType, CancellationToken cancellationToken = default)
    {
        // Reading Length needs a seekable stream; ExtractMetadataAsync passes a MemoryStream. The
        // work is synchronous and wrapped in a completed task.
        var metadata = new AssetMetadata
        {
            FileSizeBytes = content.Length,
            MimeType = GetMimeType(fileName)
        };

        // Only basic metadata is extracted
        return Task.FromResult(metadata);
    }

    public async Task<DppAssetFolder> CreateFolderAsync(Guid organizationId, string name,
        Guid? parentFolderId = null, CancellationToken cancellationToken = default)
    {
        string? path = null;
        // The new folder's path is built from the parent's Path. If no folder matches the parent
        // id, path stays null while parentFolderId is still passed to Create.
        if (parentFolderId.HasValue)
        {
            var parent = await _dbContext.Set<DppAssetFolder>()
                .FirstOrDefaultAsync(f => f.Id == parentFolderId.Value, cancellationToken);
            path = parent?.Path;
        }

        var folder = DppAssetFolder.Create(organizationId, name, parentFolderId, path);
        _dbContext.Set<DppAssetFolder>().Add(folder);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return folder;
    }

    public async Task<DppAssetFolder> RenameFolderAsync(Guid folderId, string newName,
        CancellationToken cancellationToken = default)
    {
        var folder = await _dbContext.Set<DppAssetFolder>()
            .FirstOrDefaultAsync(f => f.Id == folderId, cancellationToken)
            ?? throw new InvalidOperationException($"Folder {folderId} not found");

        folder.Rename(newName);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return folder;
    }

    /// <summary>
    /// Marks the folder deleted. Assets in it are deleted only when deleteContents is true, and
    /// subfolders are not touched here.
    /// </summary>
    public async Task DeleteFolderAsync(Guid folderId, bool deleteContents = false,
        CancellationToken cancellationToken = default)
    {
        var folder = await _dbContext.Set<DppAssetFolder>()
            .FirstOrDefaultAsync(f => f.Id == folderId, cancellationToken)
            ?? throw new InvalidOperationException($"Folder {folderId} not found");

        // Only assets directly in this folder that are not already deleted are selected. Each
        // DeleteAsync removes its blob and saves separately, so a failure partway leaves the
        // earlier assets deleted.
        if (deleteContents)
        {
            // Delete all assets in folder
            var assets = await _dbContext.Set<DppAsset>()
                .Where(a => a.FolderId == folderId && a.DeletedAt == null)
                .ToListAsync(cancellationToken);

            foreach (var asset in assets)
            {
                await DeleteAsync(asset.Id, cancellationToken);
            }
        }

        folder.DeletedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null rather than throwing. Callers in this class turn null into an
    /// InvalidOperationException, and the Folder navigation is loaded with the asset.
    /// </summary>
    public async Task<DppAsset?> GetAssetAsync(Guid assetId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Set<DppAsset>()
            .Include(a => a.Folder)
            .FirstOrDefaultAsync(a => a.Id == assetId && a.DeletedAt == null, cancellationToken);
    }

    /// <summary>
    /// All filters combine with AND inside one organization. Deleted assets are always excluded.
    /// </summary>
    public async Task<List<DppAsset>> GetAssetsAsync(Guid organizationId, Guid? folderId = null,
        DppAssetType? assetType = null, DppAssetCategory? category = null,
        string? searchTerm = null, int skip = 0, int take = 50,
        CancellationToken cancellationToken = default)
    {
        var query = _dbContext.Set<DppAsset>()
            .Where(a => a.OrganizationId == organizationId && a.DeletedAt == null);

        // A null folderId means any folder, not only assets with no folder.
        if (folderId.HasValue)
            query = query.Where(a => a.FolderId == folderId);

        if (assetType.HasValue)
            query = query.Where(a => a.AssetType == assetType);

        if (category.HasValue)
            query = query.Where(a => a.Category == category);

        // A blank or whitespace search term applies no filter. Otherwise the term may match either
        // the name or the file name.
        if (!string.IsNullOrWhiteSpace(searchTerm))
            query = query.Where(a =>
                a.Name.Contains(searchTerm) ||
                (a.FileName != null && a.FileName.Contains(searchTerm)));

        // Newest first, then paged: skip 50 with take 50 returns items 51 to 100.
        return await query
            .OrderByDescending(a => a.CreatedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<DppAssetFolder>> GetFoldersAsync(Guid organizationId,
        Guid? parentFolderId = null, CancellationToken cancellationToken = default)
    {
        // Compares ParentFolderId with the argument even when it is null, so a null argument
        // returns only top-level folders, sorted by name.
        return await _dbContext.Set<DppAssetFolder>()
            .Where(f => f.OrganizationId == organizationId && f.DeletedAt == null)
            .Where(f => f.ParentFolderId == parentFolderId)
            .OrderBy(f => f.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Resolves the host itself and connects to the first address not classed as internal. The
    /// address that is checked is therefore the one connected to, with no second lookup in between.
    /// </summary>
    private static async ValueTask<Stream> ConnectToPublicAddressAsync(
        SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var host = context.DnsEndPoint.Host;
        var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
        // If the host resolves only to internal addresses, the request fails with
        // HttpRequestException and no socket is opened.
        var address = addresses.FirstOrDefault(a => !IsInternalAddress(a))
            ?? throw new HttpRequestException($"Host {host} does not resolve to a public address");

        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken);
            // The stream owns the socket, so disposing the connection closes it. On failure the
            // catch block disposes the socket itself, because no stream owns it yet.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static bool IsInternalAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address))
            return true;

        // Unspecified, "none", link-local, site-local, unique-local and multicast IPv6 addresses
        // count as internal. Loopback is already handled above.
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6None) ||
                   address.IsIPv6LinkLocal || address.IsIPv6SiteLocal ||
                   address.IsIPv6UniqueLocal || address.IsIPv6Multicast;
        }

        var b = address.GetAddressBytes();
        return b[0] == 0 || b[0] == 10 || b[0] == 127 ||
               (b[0] == 169 && b[1] == 254) ||
               (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
               (b[0] == 192 && b[1] == 168) ||
               (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
               b[0] >= 224;
    }

    private static string GetMimeType(string fileName)
    {
        // The extension is compared in lower case, so "PHOTO.JPG" gives image/jpeg. An unlisted or
        // missing extension falls to application/octet-stream.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension switch
        {
            // Images
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            // Video
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            // Audio
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            // Documents
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            // Fonts
            ".ttf" => "font/ttf",
            ".otf" => "font/otf",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream"
        };
    }
}
