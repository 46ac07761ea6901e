namespace NorraTia.Application.Interfaces.Research;

/// <summary>
/// US Library of Congress historical archives service for documenting
/// US railroad history and gathering historical content for chapter generation.
/// Integrates with Chronicling America newspapers, LOC photos, maps, and railroad terminology.
/// </summary>
public interface ILibraryOfCongressService
{
    /// <summary>
    /// Search Chronicling America newspaper archives for railroad-related news.
    /// </summary>
    Task<LOCResearchResult> SearchChroniclingAmericaAsync(
        string query,
        int? startYear = null,
        int? endYear = null,
        int maxResults = 10,
        CancellationToken ct = default);

    /// <summary>
    /// Search Railroad Maps archive.
    /// </summary>
    Task<LOCResearchResult> SearchRailroadMapsAsync(
        string query,
        int maxResults = 5,
        CancellationToken ct = default);

    /// <summary>
    /// Search LOC Photos archive.
    /// </summary>
    Task<LOCResearchResult> SearchPhotosAsync(
        string query,
        int maxResults = 10,
        CancellationToken ct = default);

    /// <summary>
    /// Get railroad terminology from LOC Linked Data vocabulary.
    /// </summary>
    Task<LOCLinkedDataResult> GetRailroadTerminologyAsync(CancellationToken ct = default);

    /// <summary>
    /// Get IIIF image URL for an LOC resource.
    /// </summary>
    Task<string?> GetIIIFImageUrlAsync(string identifier, int maxWidth = 800, CancellationToken ct = default);
}
