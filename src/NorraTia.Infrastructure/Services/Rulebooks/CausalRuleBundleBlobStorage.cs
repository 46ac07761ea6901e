/*
 * Stores causal-rule bundle JSON as blobs in one container, each named by slug and version, and
 * reads them back as info records built from blob metadata. UploadAsync hashes the text, writes it
 * with its metadata through IStorageService and returns the blob name. That name is the key
 * DownloadAsync and DeleteAsync take later. The list methods turn each stored item into an info
 * record through MapToInfo and sort them newest first, and FindByContentHashAsync searches one
 * slug's list to spot content that was already uploaded.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Rulebooks;

/// <summary>
/// Azurite-backed causal-rule bundle blob storage. Each blob lives under
/// <c>causal-rule-bundles/{bundleSlug}/{version}.json</c> and carries
/// metadata (<c>bundleSlug</c>, <c>version</c>, <c>contentHash</c>,
/// <c>uploadedBy</c>, <c>uploadedAtUtc</c>) so the admin UI can render a
/// version history without re-parsing every blob's content.
/// </summary>
public sealed class CausalRuleBundleBlobStorage : ICausalRuleBundleBlobStorage
{
    private const string ContainerName = "causal-rule-bundles";
    private const string JsonContentType = "application/json; charset=utf-8";

    private readonly IStorageService _storage;
    private readonly ILogger<CausalRuleBundleBlobStorage> _logger;

    public CausalRuleBundleBlobStorage(
        IStorageService storage,
        ILogger<CausalRuleBundleBlobStorage> logger)
    {
        _storage = storage;
        _logger = logger;
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters; UploadAsync stores
    /// this value in the metadata and FindByContentHashAsync compares against it.
    /// </summary>
    public string ComputeContentHash(string jsonContent)
    {
        ArgumentNullException.ThrowIfNull(jsonContent);
        var bytes = Encoding.UTF8.GetBytes(jsonContent);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexStringLower(hash);
    }

    public async Task<string> UploadAsync(
        string bundleSlug,
        string version,
        string jsonContent,
        string uploadedBy,
        CancellationToken ct = default)
    {
        // All four arguments must be non-blank; each check throws ArgumentException before any
        // hashing or storage call happens.
        if (string.IsNullOrWhiteSpace(bundleSlug))
        {
            throw new ArgumentException("bundleSlug required", nameof(bundleSlug));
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
        // The name is relative to the container: slug "core" and version "2.1" give
        // "core/2.1.json", and the same pair always maps to the same name.
        var blobName = $"{bundleSlug}/{version}.json";

        var metadata = new Dictionary<string, string>
        {
            ["bundleSlug"] = bundleSlug,
            ["version"] = version,
            ["contentHash"] = contentHash,
            ["uploadedBy"] = uploadedBy,
            ["uploadedAtUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };

        var bytes = Encoding.UTF8.GetBytes(jsonContent);
        // Passing overwrite: true asks storage to replace an existing blob for the same slug and
        // version instead of rejecting the upload.
        var result = await _storage.UploadFileWithMetadataAsync(
            bytes,
            blobName,
            JsonContentType,
            metadata,
            ContainerName,
            ct,
            overwrite: true);

        // A failed result becomes an InvalidOperationException carrying the storage error, so
        // callers never get a blob name back for content that was not written.
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                $"Failed to upload causal-rule bundle blob {blobName}: {result.Error}");
        }

        // The hash is always 64 characters, so the [..8] slice cannot go out of range and only a
        // short fingerprint is logged.
        _logger.LogInformation(
            "Uploaded causal-rule bundle blob {BlobName} ({Size} bytes, sha256 {Hash}) by {User}",
            blobName, bytes.Length, contentHash[..8], uploadedBy);

        return blobName;
    }

    public async Task<IReadOnlyList<CausalRuleBundleBlobInfo>> ListBySlugAsync(
        string bundleSlug,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(bundleSlug))
        {
            return Array.Empty<CausalRuleBundleBlobInfo>();
        }

        // The trailing slash stops slug "core" from also matching blobs stored under slug
        // "core-extra".
        var prefix = $"{bundleSlug}/";
        var items = await _storage.ListBlobsWithMetadataAsync(prefix, ContainerName, ct);
        // Sorting on UploadedAtUtc puts the newest upload first; items without a usable timestamp
        // get DateTime.MinValue from MapToInfo and end up last.
        return items
            .Select(MapToInfo)
            .OrderByDescending(r => r.UploadedAtUtc)
            .ToList();
    }

    public async Task<IReadOnlyList<CausalRuleBundleBlobInfo>> ListAllAsync(CancellationToken ct = default)
    {
        // A null prefix lists every blob in the container, across all slugs, with the same
        // newest-first ordering.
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
        // The existence check lets a missing blob return null instead of reaching the download
        // call.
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
        // A blank name returns false without calling storage, and only a true result from storage
        // is logged.
        var deleted = await _storage.DeleteFileAsync(url, ct);
        if (deleted)
        {
            _logger.LogInformation("Deleted causal-rule bundle blob {BlobName}", blobName);
        }
        return deleted;
    }

    public async Task<CausalRuleBundleBlobInfo?> FindByContentHashAsync(
        string bundleSlug,
        string contentHash,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(contentHash))
        {
            return null;
        }

        // A blank slug yields an empty list from ListBySlugAsync, so the result is then null.
        var all = await ListBySlugAsync(bundleSlug, ct);
        // Because the list is newest first, the most recent upload with matching content wins; the
        // comparison ignores case, so an uppercase hex hash still matches the lowercase stored
        // value.
        return all.FirstOrDefault(b => string.Equals(b.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase));
    }

    private static CausalRuleBundleBlobInfo MapToInfo(StorageBlobInfo item)
    {
        var meta = item.Metadata;
        // The time comes from the "uploadedAtUtc" metadata, written in round-trip "O" format and
        // parsed with RoundtripKind so its UTC kind is kept; if that value is missing or
        // unparseable, the blob's LastModified is used, then DateTime.MinValue.
        var uploadedAt = meta.TryGetValue("uploadedAtUtc", out var raw) &&
                         DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : item.LastModified?.UtcDateTime ?? DateTime.MinValue;

        return new CausalRuleBundleBlobInfo(
            BlobName: item.Name,
            BundleSlug: GetMetaOrEmpty(meta, "bundleSlug"),
            Version: GetMetaOrEmpty(meta, "version"),
            ContentHash: GetMetaOrEmpty(meta, "contentHash"),
            UploadedBy: GetMetaOrEmpty(meta, "uploadedBy"),
            UploadedAtUtc: uploadedAt,
            SizeBytes: item.SizeBytes);
    }

    /// <summary>
    /// A missing key and a null value both read as an empty string, so the info record never
    /// carries null text fields.
    /// </summary>
    private static string GetMetaOrEmpty(IReadOnlyDictionary<string, string> meta, string key)
        => meta.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
}
