namespace NorraTia.Application.Interfaces;

/// <summary>
/// Thin blob-storage wrapper for Causal Rule Bundle artifacts (.ruleBundle.json).
///
/// Used by harvest pipelines to upload bundles, by admin UIs to list/download history,
/// and by staging/prod promotion scripts to pull the current canonical bundle without
/// re-running the pipeline.
///
/// Blob path layout (defined by caller via bundleSlug + version):
///   {container}/causal-rule-bundles/{bundleSlug}/v{version}.ruleBundle.json
///
/// The caller controls <paramref name="bundleSlug"/> and <paramref name="version"/>; this
/// service only handles blob I/O, metadata tagging, and content-hash indexing.
/// </summary>
public interface ICausalRuleBundleBlobStorage
{
    /// <summary>
    /// Uploads a rule bundle to blob storage with metadata tags for content hash + version.
    /// Overwrites if a blob with the same path already exists.
    ///
    /// Returns the blob name (path) assigned by storage — caller stashes this for audit.
    /// </summary>
    Task<string> UploadAsync(
        string bundleSlug,
        string version,
        string jsonContent,
        string uploadedBy,
        CancellationToken ct = default);

    /// <summary>
    /// Lists all historical versions of a given bundle slug, newest first.
    /// Sorting relies on Azure's LastModified timestamp (no client-side version comparison).
    ///
    /// Example: slug "ctc-courses" with versions v1.0.0 (2026-02-01), v1.4.0 (2026-04-22)
    /// returns [{name: "causal-rule-bundles/ctc-courses/v1.4.0.ruleBundle.json", version: "1.4.0", ...},
    ///          {name: "causal-rule-bundles/ctc-courses/v1.0.0.ruleBundle.json", version: "1.0.0", ...}]
    /// </summary>
    Task<IReadOnlyList<CausalRuleBundleBlobInfo>> ListBySlugAsync(
        string bundleSlug,
        CancellationToken ct = default);

    /// <summary>
    /// Lists ALL bundles across all slugs — for admin UI's full history view.
    /// Sorted newest first by LastModified.
    /// </summary>
    Task<IReadOnlyList<CausalRuleBundleBlobInfo>> ListAllAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Reads a specific blob's content as UTF-8 string. Returns empty string if blob missing.
    /// </summary>
    Task<string> DownloadAsync(string blobName, CancellationToken ct = default);

    /// <summary>
    /// Deletes a blob. Returns true if deleted, false if not found.
    /// Use sparingly — bundle history is valuable; rollbacks prefer tags over deletes.
    /// </summary>
    Task<bool> DeleteAsync(string blobName, CancellationToken ct = default);

    /// <summary>
    /// Content-hash lookup: find any bundle with the given hash across all versions.
    /// Returns the first blob whose content_hash metadata tag matches, or null if none.
    ///
    /// Use before uploading to detect duplicate-content pushes (same bundle under a new version label).
    /// </summary>
    Task<CausalRuleBundleBlobInfo?> FindByContentHashAsync(
        string bundleSlug,
        string contentHash,
        CancellationToken ct = default);

    /// <summary>
    /// SHA-256 of a JSON payload, truncated to 16 hex chars. Used as a dedup key and cache
    /// invalidation marker. Stable across rule bundle loads (whitespace-insensitive if callers
    /// normalize JSON before hashing; string-literal hashing matches raw bytes).
    /// </summary>
    string ComputeContentHash(string jsonContent);
}
