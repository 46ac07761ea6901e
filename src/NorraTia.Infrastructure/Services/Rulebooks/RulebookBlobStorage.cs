/*
 * Keeps rulebook JSON as blobs in one container, one blob per citation slug and version, and
 * exposes their stored metadata as info records. Uploading hashes the content, writes bytes plus
 * metadata through IStorageService and hands back the blob name. That name is what DownloadAsync
 * and DeleteAsync expect. Listing maps each storage item through MapToInfo and orders by upload
 * time, newest first. FindByContentHashAsync reuses the per-citation listing to detect an
 * identical rulebook already stored.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Rulebooks;

/// <summary>
/// Azurite-backed rulebook blob storage. Each blob lives under
/// <c>rulebooks/{citationSlug}/{version}.json</c> and carries metadata
/// (<c>citationSlug</c>, <c>version</c>, <c>contentHash</c>, <c>uploadedBy</c>,
/// <c>uploadedAtUtc</c>) so the admin UI can render a version history without
/// re-parsing every blob's content.
/// </summary>
public sealed class RulebookBlobStorage : IRulebookBlobStorage
{
    private const string ContainerName = "rulebooks";
    private const string JsonContentType = "application/json; charset=utf-8";

    private readonly IStorageService _storage;
    private readonly ILogger<RulebookBlobStorage> _logger;

    public RulebookBlobStorage(
        IStorageService storage,
        ILogger<RulebookBlobStorage> logger)
    {
        _storage = storage;
        _logger = logger;
    }

    /// <summary>
    /// Produces the lowercase hex SHA-256 of the UTF-8 encoded text, 64 characters long; the same
    /// text always yields the same value, which is what FindByContentHashAsync relies on.
    /// </summary>
    public string ComputeContentHash(string jsonContent)
    {
        ArgumentNullException.ThrowIfNull(jsonContent);
        var bytes = Encoding.UTF8.GetBytes(jsonContent);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexStringLower(hash);
    }

    public async Task<string> UploadAsync(
        string citationSlug,
        string version,
        string jsonContent,
        string uploadedBy,
        CancellationToken ct = default)
    {
        // Each argument is checked for blank text and rejected with ArgumentException, so nothing
        // is hashed or stored for incomplete input.
        if (string.IsNullOrWhiteSpace(citationSlug))
        {
            throw new ArgumentException("citationSlug required", nameof(citationSlug));
        }
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new ArgumentException("version required", nameof(version));
        }
        if (string.IsNullOrWhiteSpace(jsonContent))
        {
            throw new ArgumentException("jsonContent required", nameof(jsonContent));
        }
        if (string.IsNullOrWhiteSpace(uploadedBy))
        {
            throw new ArgumentException("uploadedBy required", nameof(uploadedBy));
        }

        var contentHash = ComputeContentHash(jsonContent);
        // For citation "gdpr" and version "3" the blob is "gdpr/3.json" inside the container;
        // re-using a pair re-uses the name.
        var blobName = $"{citationSlug}/{version}.json";

        var metadata = new Dictionary<string, string>
        {
            ["citationSlug"] = citationSlug,
            ["version"] = version,
            ["contentHash"] = contentHash,
            ["uploadedBy"] = uploadedBy,
            ["uploadedAtUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };

        var bytes = Encoding.UTF8.GetBytes(jsonContent);
        // With overwrite: true, storage is asked to replace an earlier blob of the same citation
        // and version rather than refuse it.
        var result = await _storage.UploadFileWithMetadataAsync(
            bytes,
            blobName,
            JsonContentType,
            metadata,
            ContainerName,
            ct,
            overwrite: true);

        // Failure is turned into an InvalidOperationException that includes the storage error, so
        // a returned name always means the write succeeded.
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                $"Failed to upload rulebook blob {blobName}: {result.Error}");
        }

        // Only the first 8 of the 64 hash characters are logged, as a fingerprint.
        _logger.LogInformation(
            "Uploaded rulebook blob {BlobName} ({Size} bytes, sha256 {Hash}) by {User}",
            blobName, bytes.Length, contentHash[..8], uploadedBy);

        return blobName;
    }

    public async Task<IReadOnlyList<RulebookBlobInfo>> ListByCitationAsync(
        string citationSlug,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(citationSlug))
        {
            return Array.Empty<RulebookBlobInfo>();
        }

        // Ending the prefix with a slash keeps citation "gdpr" from matching blobs under
        // "gdpr-annex".
        var prefix = $"{citationSlug}/";
        var items = await _storage.ListBlobsWithMetadataAsync(prefix, ContainerName, ct);
        // Newest uploads come first; blobs with no parseable time and no LastModified get
        // DateTime.MinValue and sort last.
        return items
            .Select(MapToInfo)
            .OrderByDescending(r => r.UploadedAtUtc)
            .ToList();
    }

    public async Task<IReadOnlyList<RulebookBlobInfo>> ListAllAsync(CancellationToken ct = default)
    {
        // With a null prefix every rulebook blob in the container is returned, ordered the same
        // way.
        var items = await _storage.ListBlobsWithMetadataAsync(prefix: null, ContainerName, ct);
        return items
            .Select(MapToInfo)
            .OrderByDescending(r => r.UploadedAtUtc)
            .ToList();
    }

    public async Task<string?> DownloadAsync(string blobName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(blobName))
        {
            return null;
        }

        var url = _storage.GetPublicUrl(ContainerName, blobName);
        // A missing blob returns null here rather than reaching DownloadBytesAsync.
        if (!await _storage.ExistsAsync(url, ct))
        {
            return null;
        }

        var bytes = await _storage.DownloadBytesAsync(url, ct);
        return Encoding.UTF8.GetString(bytes);
    }

    public async Task<bool> DeleteAsync(string blobName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(blobName))
        {
            return false;
        }

        var url = _storage.GetPublicUrl(ContainerName, blobName);
        // Blank names return false without a storage call, and the deletion is logged only when
        // storage reports success.
        var deleted = await _storage.DeleteFileAsync(url, ct);
        if (deleted)
        {
            _logger.LogInformation("Deleted rulebook blob {BlobName}", blobName);
        }
        return deleted;
    }

    public async Task<RulebookBlobInfo?> FindByContentHashAsync(
        string citationSlug,
        string contentHash,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(contentHash))
        {
            return null;
        }

        // A blank citation gives an empty list, so no match is found and null is returned.
        var all = await ListByCitationAsync(citationSlug, ct);
        // The list is already newest first, so the latest blob with matching content is returned;
        // case is ignored, so an uppercase hash still matches the lowercase stored one.
        return all.FirstOrDefault(b => string.Equals(b.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase));
    }

    private static RulebookBlobInfo MapToInfo(StorageBlobInfo item)
    {
        var meta = item.Metadata;
        // Prefers the "uploadedAtUtc" metadata, parsed with RoundtripKind so the UTC kind from the
        // "O" format survives; otherwise it falls back to LastModified, then to DateTime.MinValue.
        var uploadedAt = meta.TryGetValue("uploadedAtUtc", out var raw) &&
                         DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : item.LastModified?.UtcDateTime ?? DateTime.MinValue;

        return new RulebookBlobInfo(
            BlobName: item.Name,
            CitationSlug: GetMetaOrEmpty(meta, "citationSlug"),
            Version: GetMetaOrEmpty(meta, "version"),
            ContentHash: GetMetaOrEmpty(meta, "contentHash"),
            UploadedBy: GetMetaOrEmpty(meta, "uploadedBy"),
            UploadedAtUtc: uploadedAt,
            SizeBytes: item.SizeBytes);
    }

    /// <summary>
    /// Missing keys and null values both become an empty string, keeping the info record's text
    /// fields non-null.
    /// </summary>
    private static string GetMetaOrEmpty(IReadOnlyDictionary<string, string> meta, string key)
        => meta.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
}
