using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Links each carrier to its parent corporation by matching the QID after ";parent=" in its
/// provenance against corporation source identifiers. Unmatched carriers keep their current link.
/// </summary>
public sealed class CarrierCorporationLinkService
{
    private const string ParentMarker = ";parent=";

    private readonly IApplicationDbContext _db;
    private readonly ILogger<CarrierCorporationLinkService> _logger;

    public CarrierCorporationLinkService(IApplicationDbContext db, ILogger<CarrierCorporationLinkService>? logger = null)
    {
        _db = db;
        // The logger may be null; every use goes through a null-conditional call.
        _logger = logger!;
    }

    public async Task<LinkResult> LinkAsync(CancellationToken cancellationToken = default)
    {
        // Held for the whole pass so that both reads and every save run inside the same system
        // content scope.
        using var scope = _db.BeginSystemContentScope();

        // Two focused reads, joined in memory: { Id, ExternalSourceId } for every corporation, then the
        // QID match runs against the in-memory dictionary instead of a per-carrier lookup query.
        var corporationIdByQid = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var corporations = await _db.Set<Corporation>()
            .Where(c => c.ExternalSourceId != null)
            .Select(c => new { c.Id, c.ExternalSourceId })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var corp in corporations)
        {
            // Indexer assignment instead of Add, so a duplicate source identifier keeps the last
            // row read rather than throwing.
            corporationIdByQid[corp.ExternalSourceId!] = corp.Id;
        }

        // Only carriers whose provenance actually carries the parent marker — with no parent link
        // this is the empty set and the loop below is a no-op.
        var candidates = await _db.Set<Carrier>()
            .Where(c => c.ProvenanceSource != null && c.ProvenanceSource.Contains(ParentMarker))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var linked = 0;
        var alreadyLinked = 0;
        var unresolved = 0;
        var pending = 0;

        foreach (var carrier in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A marker followed only by whitespace yields null and is counted as unresolved.
            var parentQid = ExtractParentQid(carrier.ProvenanceSource);
            if (parentQid is null || !corporationIdByQid.TryGetValue(parentQid, out var parentId))
            {
                // The parent corporation is not loaded; leave the link untouched.
                unresolved++;
                continue;
            }

            // Skipping equal links keeps rerunning the pass from writing any rows.
            if (carrier.ParentCorporationId == parentId)
            {
                alreadyLinked++;
                continue;
            }

            carrier.SetParentCorporation(parentId);
            linked++;
            pending++;

            // Saves every 1000 changes to bound the tracked set. A cancellation between saves
            // leaves earlier batches committed.
            if (pending >= 1000)
            {
                await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                pending = 0;
            }
        }

        // Flushes the remainder, e.g. 2,350 changes saves as 1000, 1000, then 350.
        if (pending > 0)
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        var result = new LinkResult(Linked: linked, AlreadyLinked: alreadyLinked, Unresolved: unresolved);
        _logger?.LogInformation(
            "Carrier→Corporation linkage: {Linked} newly linked, {Already} already linked, {Unresolved} unresolved (parent corporation not loaded), of {WithParent} carriers carrying a parent QID.",
            result.Linked, result.AlreadyLinked, result.Unresolved, result.WithParent);
        return result;
    }

    private static string? ExtractParentQid(string? provenanceSource)
    {
        if (string.IsNullOrWhiteSpace(provenanceSource))
        {
            return null;
        }

        var markerIndex = provenanceSource.IndexOf(ParentMarker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return null;
        }

        // For "x;parent= Q42 ;y=1" this takes " Q42 ;y=1", trims it, and the cut below leaves
        // "Q42".
        var qid = provenanceSource[(markerIndex + ParentMarker.Length)..].Trim();
        // Tolerate a further appended `;<prop>=<value>`.
        var sep = qid.IndexOf(';');
        if (sep >= 0)
        {
            qid = qid[..sep].Trim();
        }

        return string.IsNullOrWhiteSpace(qid) ? null : qid;
    }

    /// <summary>Outcome of a link pass. <see cref="WithParent"/> is every carrier that carried a parent QID.</summary>
    public sealed record LinkResult(int Linked, int AlreadyLinked, int Unresolved)
    {
        /// <summary>
        /// Every candidate falls into exactly one of the three counts, so this sum equals the
        /// number of carriers returned by the marker query.
        /// </summary>
        public int WithParent => Linked + AlreadyLinked + Unresolved;
    }
}
