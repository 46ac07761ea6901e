/*
 * Describes one external archive that can be searched for items and images; callers can read its
 * name, URL, region and whether it needs an API key, and check IsAvailableAsync before searching.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.ExternalArchives;

public interface IArchiveDataSource
{
    string SourceName { get; }
    string SourceUrl { get; }
    ExternalArchiveSource Source { get; }
    ArchiveRegion Region { get; }
    bool RequiresApiKey { get; }
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
    Task<ArchiveSearchResult> SearchAsync(ArchiveSearchRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null result means no item came back for that external id.
    /// </summary>
    Task<ArchiveItem?> GetItemAsync(string externalId, CancellationToken cancellationToken = default);
    /// <summary>
    /// When only a query is passed, limit is 10 and onlyPermissive is true.
    /// </summary>
    Task<List<ArchiveImageReference>> GetImagesAsync(string query, int limit = 10, bool onlyPermissive = true, CancellationToken cancellationToken = default);
}
