using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Hash lookups take a citation slug, so deduplication works within one citation.
/// ComputeContentHash is synchronous, so a caller can hash content before checking for an existing
/// blob and uploading.
/// </summary>
public interface IRulebookBlobStorage
{
    /// <summary>Store rulebook JSON to Blob, returns the blob URI.</summary>
    Task<string> UploadAsync(string citationSlug, string version, string jsonContent, string uploadedBy, CancellationToken ct = default);

    /// <summary>List all stored rulebooks for a citation.</summary>
    Task<IReadOnlyList<RulebookBlobInfo>> ListByCitationAsync(string citationSlug, CancellationToken ct = default);

    /// <summary>List all stored rulebooks across all citations.</summary>
    Task<IReadOnlyList<RulebookBlobInfo>> ListAllAsync(CancellationToken ct = default);

    /// <summary>Download a specific rulebook by blob name, returns JSON content.</summary>
    Task<string> DownloadAsync(string blobName, CancellationToken ct = default);

    /// <summary>Delete a rulebook blob.</summary>
    Task<bool> DeleteAsync(string blobName, CancellationToken ct = default);

    /// <summary>Find a blob by its SHA-256 content hash for deduplication.</summary>
    Task<RulebookBlobInfo?> FindByContentHashAsync(string citationSlug, string contentHash, CancellationToken ct = default);

    /// <summary>Compute the SHA-256 content hash for canonical JSON content.</summary>
    string ComputeContentHash(string jsonContent);
}
