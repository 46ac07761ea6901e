/*
 * Records and queries takedown requests for items of external archive sources, each item keyed by
 * source plus external id.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.ExternalArchives;

public interface IArchiveTakedownService
{
    Task<bool> RequestTakedownAsync(ExternalArchiveSource source, string externalId, string reason, CancellationToken cancellationToken = default);
    Task<bool> IsTakenDownAsync(ExternalArchiveSource source, string externalId, CancellationToken cancellationToken = default);
    Task<List<ArchiveTakedownRecord>> GetTakedownsAsync(ExternalArchiveSource? source = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes many ids with one shared reason and returns a single int rather than a result per id.
    /// </summary>
    Task<int> ProcessBulkTakedownAsync(ExternalArchiveSource source, IEnumerable<string> externalIds, string reason, CancellationToken cancellationToken = default);
}
