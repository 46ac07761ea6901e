/*
 * Merges one duplicate prototype record into another, either immediately or by filing a review
 * request when the builder identity does not match exactly. MergeAsync loads both live rows and
 * checks the builder and works-number gate. On a match it runs the per-table merge steps in a
 * fixed sequence inside one ExecuteInTransactionAsync call. Each research table (facts, photos,
 * summaries, documents, external links, aliases) has its own step: it loads the loser's rows,
 * drops those that match a winner row on a dedupe key, repoints the rest to the winner and saves.
 * Rolling stock is then relinked, blank winner scalars are filled from the loser, and the loser is
 * stamped deleted before the final save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Research;

namespace NorraTia.Application.Services.PrototypeResearch
{
    /// <summary>
    /// PrototypeResearch module — merges a duplicate <c>PrototypeEquipment</c>
    /// (loser) into its canonical row (winner).
    ///
    /// <para>Auto-merge is allowed only when the two rows share an <b>exact</b>
    /// <c>Builder</c> + <c>BuilderWorksNumber</c> match. Any weaker overlap queues a
    /// <c>PrototypeMergeReview</c> row for an admin to decide and returns
    /// a queued-for-review outcome without touching either prototype.</para>
    ///
    /// <para>On a confirmed merge the loser's research tree is re-pointed at
    /// the winner, de-duplicating obvious overlaps (exact fact-value +
    /// factType pairs, exact <c>OriginalUrl</c> for photos, exact document
    /// titles and link URLs, exact alias keys). Any <c>RollingStock</c> still
    /// linked to the loser is re-linked to the winner, and the loser is
    /// soft-deleted. Everything happens inside one transaction so a partial
    /// merge is never visible.</para>
    /// </summary>
    public class PrototypeMergeService : IPrototypeMergeService
    {
        /// <summary>
        /// Discriminator stored in EntityType on the shared research tables. Every research query
        /// and RepointEntity call here uses it, so only prototype-owned rows are read or moved.
        /// </summary>
        private const string PrototypeEntityType = "Prototype";

        private readonly IApplicationDbContext _context;
        private readonly ILogger<PrototypeMergeService> _logger;

        public PrototypeMergeService(IApplicationDbContext context, ILogger<PrototypeMergeService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Returns QueuedForReview without writing anything when the ids are equal, or when either
        /// row is missing or already soft-deleted; only the builder-mismatch path writes a review
        /// row. Merged is returned only after the transaction delegate has finished.
        /// </summary>
        public async Task<MergeOutcome> MergeAsync(Guid loserId, Guid winnerId, CancellationToken ct = default)
        {
            if (loserId == winnerId)
            {
                return new MergeOutcome(MergeOutcomeStatus.QueuedForReview, "Loser and winner are the same prototype; nothing to merge.");
            }

            // IgnoreQueryFilters drops every global filter on this set, so the DeletedAt check is
            // restated to keep soft-deleted rows out; an already-merged loser therefore reads as
            // not found.
            var loser = await _context.PrototypeEquipment.IgnoreQueryFilters()
                .FirstOrDefaultAsync(p => p.Id == loserId && p.DeletedAt == null, ct);
            var winner = await _context.PrototypeEquipment.IgnoreQueryFilters()
                .FirstOrDefaultAsync(p => p.Id == winnerId && p.DeletedAt == null, ct);

            if (loser == null || winner == null)
            {
                return new MergeOutcome(MergeOutcomeStatus.QueuedForReview, "One or both prototypes were not found (or already deleted).");
            }

            if (!HaveEqualBuilderWorks(loser, winner))
            {
                _logger.LogWarning(
                    "Prototype merge gated to review: loser {LoserId} ({LoserBuilder}/{LoserWorks}) vs winner {WinnerId} ({WinnerBuilder}/{WinnerWorks}) do not share an exact (Builder, BuilderWorksNumber).",
                    loserId, loser.Builder, loser.BuilderWorksNumber, winnerId, winner.Builder, winner.BuilderWorksNumber);

                // The review row is saved here, outside any merge transaction, and neither
                // prototype is changed on this path.
                await QueueReviewIfAbsentAsync(loserId, winnerId,
                    "Builder + works number do not match exactly; queued for admin merge review.", ct);

                return new MergeOutcome(MergeOutcomeStatus.QueuedForReview, "Builder + works number do not match exactly; queued for admin merge review.");
            }

            // Research rows move first, then rolling stock. Scalar reconciliation and the loser's
            // soft delete come last, so the final SaveChangesAsync persists them together with
            // anything still pending from the tracked entities.
            await _context.ExecuteInTransactionAsync(async innerCt =>
            {
                await MergeFactsAsync(loserId, winnerId, innerCt);
                await MergeSourcesAsync(loserId, winnerId, innerCt);
                await MergePhotosAsync(loserId, winnerId, innerCt);
                await MergeEntitySummariesAsync(loserId, winnerId, innerCt);
                await MergeDocumentsAsync(loserId, winnerId, innerCt);
                await MergeExternalLinksAsync(loserId, winnerId, innerCt);
                await MergeAliasesAsync(loserId, winnerId, innerCt);

                await RepointAssetsAsync(loserId, winnerId, innerCt);

                ReconcileScalars(loser, winner);
                // Stamping DeletedAt is the soft delete; the row stays in the table, and the
                // filtered loads above skip it on any later call for the same id.
                loser.DeletedAt = DateTime.UtcNow;

                await _context.SaveChangesAsync(innerCt);
            }, ct);

            _logger.LogInformation("Merged prototype {LoserId} into {WinnerId} (Builder {Builder}, works {Works}).", loserId, winnerId, winner.Builder, winner.BuilderWorksNumber);
            return new MergeOutcome(MergeOutcomeStatus.Merged, null);
        }

        /// <summary>
        /// Idempotent gate-to-review: if a Pending review already exists for
        /// this exact pair, we leave it in place — repeat calls are no-ops
        /// instead of creating duplicate queue rows.
        /// </summary>
        private async Task QueueReviewIfAbsentAsync(Guid loserId, Guid winnerId, string reason, CancellationToken ct)
        {
            // Only a Pending, non-deleted review for the same ordered pair counts. A review for
            // the reversed pair, or one no longer Pending, does not block a new row.
            var existing = await _context.PrototypeMergeReviews.IgnoreQueryFilters()
                .AnyAsync(r => r.LoserPrototypeId == loserId
                               && r.WinnerPrototypeId == winnerId
                               && r.Status == "Pending"
                               && r.DeletedAt == null, ct);
            if (existing) return;

            _context.PrototypeMergeReviews.Add(
                PrototypeMergeReview.Create(loserId, winnerId, reason));
            await _context.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Exact, case-insensitive match on Builder + BuilderWorksNumber.
        /// Anything looser goes to the review queue.
        /// </summary>
        private static bool HaveEqualBuilderWorks(PrototypeEquipment a, PrototypeEquipment b)
        {
            // A blank value on either side fails the gate, so two rows that both lack a works
            // number are never auto-merged. Values are trimmed and compared ignoring case: for
            // example builder "ALCO " with works "75123" matches "alco" with "75123".
            return !string.IsNullOrWhiteSpace(a.Builder)
                   && !string.IsNullOrWhiteSpace(a.BuilderWorksNumber)
                   && !string.IsNullOrWhiteSpace(b.Builder)
                   && !string.IsNullOrWhiteSpace(b.BuilderWorksNumber)
                   && string.Equals(a.Builder.Trim(), b.Builder.Trim(), StringComparison.OrdinalIgnoreCase)
                   && string.Equals(a.BuilderWorksNumber.Trim(), b.BuilderWorksNumber.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-point the loser's fact tree at the winner. For each loser fact:
        /// if the winner already has a fact with the same <c>(FactType, FactValue)</c>,
        /// the loser copy is the redundant one and is dropped; otherwise the
        /// fact is re-pointed and demoted to <c>IsAlternate</c> whenever the
        /// winner already has another fact of the same type (so exactly one
        /// fact per type stays <c>IsPrimary</c>).
        /// </summary>
        private async Task MergeFactsAsync(Guid loserId, Guid winnerId, CancellationToken ct)
        {
            // Returning early when the loser has no facts skips both the winner load and primary
            // reconciliation.
            var loserFacts = await _context.ResearchFacts.Where(f => f.EntityType == PrototypeEntityType && f.EntityId == loserId).ToListAsync(ct);
            if (loserFacts.Count == 0) return;

            var winnerFacts = await _context.ResearchFacts.Where(f => f.EntityType == PrototypeEntityType && f.EntityId == winnerId).ToListAsync(ct);
            var touchedFactTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var fact in loserFacts)
            {
                // Duplicate detection uses C# string equality on both FactType and FactValue, so
                // it is case-sensitive, even though touchedFactTypes below groups types ignoring
                // case.
                var duplicate = winnerFacts.Any(w => w.FactType == fact.FactType && w.FactValue == fact.FactValue);
                if (duplicate)
                {
                    _context.ResearchFacts.Remove(fact);
                    continue;
                }

                // Example: if the winner holds a "Color" fact and the loser brings a different
                // "Color" value, the loser fact moves over as Alternate. If the winner had no
                // "Color" fact, the first loser fact keeps its flags; adding it to winnerFacts
                // then makes any further loser "Color" fact Alternate.
                var winnerAlreadyHasType = winnerFacts.Any(w => w.FactType == fact.FactType);
                fact.RepointEntity(PrototypeEntityType, winnerId);
                if (winnerAlreadyHasType) fact.MarkAlternate();
                winnerFacts.Add(fact);
                touchedFactTypes.Add(fact.FactType);
            }

            // Saving before reconciling is required: ReconcilePrimaryAsync filters on EntityId in
            // the database, so repoints not yet saved would not be found by its query.
            await _context.SaveChangesAsync(ct);

            // Ensure each fact type the winner now holds has exactly one
            // IsPrimary fact — verified first, then highest Confidence, then
            // most recent gets Primary; the rest stay as Alternate.
            foreach (var factType in touchedFactTypes)
            {
                await ReconcilePrimaryAsync(winnerId, factType, ct);
            }
        }

        /// <summary>
        /// Reloads every winner fact of one type and leaves exactly one marked Primary. It demotes
        /// others only if they were Primary, so facts already Alternate are untouched, and it skips
        /// the save when no flag changed.
        /// </summary>
        private async Task ReconcilePrimaryAsync(Guid winnerId, string factType, CancellationToken ct)
        {
            var group = await _context.ResearchFacts
                .Where(f => f.EntityType == PrototypeEntityType && f.EntityId == winnerId && f.FactType == factType)
                .ToListAsync(ct);

            if (group.Count == 0) return;

            // Verified facts sort ahead of unverified ones, then higher Confidence, with a null
            // Confidence ranked below any value, then newer CreatedAt. Example: a verified fact
            // with Confidence 50 beats an unverified one with Confidence 90.
            var chosen = group
                .OrderByDescending(f => f.IsVerified)
                .ThenByDescending(f => f.Confidence ?? int.MinValue)
                .ThenByDescending(f => f.CreatedAt)
                .First();

            var changed = false;
            foreach (var f in group)
            {
                if (f == chosen)
                {
                    if (!f.IsPrimary) { f.MarkPrimary(); changed = true; }
                }
                else if (f.IsPrimary)
                {
                    f.MarkAlternate(); changed = true;
                }
            }
            if (changed) await _context.SaveChangesAsync(ct);
        }

        private async Task MergeSourcesAsync(Guid loserId, Guid winnerId, CancellationToken ct)
        {
            // Sources are left where they are; nothing to re-point.
            await Task.CompletedTask;
        }

        private async Task MergePhotosAsync(Guid loserId, Guid winnerId, CancellationToken ct)
        {
            var loserPhotos = await _context.ResearchPhotos.Where(p => p.EntityType == PrototypeEntityType && p.EntityId == loserId).ToListAsync(ct);
            if (loserPhotos.Count == 0) return;

            // Winner URLs are collected ignoring case, with blank ones skipped, so a loser photo
            // with no OriginalUrl always moves and is never dropped as a duplicate.
            var winnerUrls = new HashSet<string>(
                (await _context.ResearchPhotos
                    .Where(p => p.EntityType == PrototypeEntityType && p.EntityId == winnerId)
                    .Select(p => p.OriginalUrl)
                    .ToListAsync(ct)).Where(u => !string.IsNullOrWhiteSpace(u)), StringComparer.OrdinalIgnoreCase);

            foreach (var photo in loserPhotos)
            {
                if (!string.IsNullOrWhiteSpace(photo.OriginalUrl) && winnerUrls.Contains(photo.OriginalUrl))
                {
                    _context.ResearchPhotos.Remove(photo);
                    continue;
                }

                photo.RepointEntity(PrototypeEntityType, winnerId);
                // Recording the moved URL also dedupes within the loser's own photos: a second
                // loser photo with the same URL, in any case, is removed.
                if (!string.IsNullOrWhiteSpace(photo.OriginalUrl)) winnerUrls.Add(photo.OriginalUrl);
            }

            await _context.SaveChangesAsync(ct);
        }

        private async Task MergeEntitySummariesAsync(Guid loserId, Guid winnerId, CancellationToken ct)
        {
            // The winner must end with at most one summary row. If the loser
            // has one and the winner doesn't, repoint; if BOTH have one, the
            // loser's row is dropped (the winner's summary is authoritative).
            var loserSummaries = await _context.ResearchEntitySummaries
                .Where(s => s.EntityType == PrototypeEntityType && s.EntityId == loserId)
                .ToListAsync(ct);
            if (loserSummaries.Count == 0) return;

            // Checked once against the database, then kept in memory as the loop moves rows.
            var winnerHasOne = await _context.ResearchEntitySummaries
                .AnyAsync(s => s.EntityType == PrototypeEntityType && s.EntityId == winnerId, ct);

            foreach (var summary in loserSummaries)
            {
                // winnerHasOne is set after the first repoint. With two loser summaries and none
                // on the winner, the first moves and the second is removed.
                if (winnerHasOne)
                {
                    _context.ResearchEntitySummaries.Remove(summary);
                }
                else
                {
                    summary.RepointEntity(PrototypeEntityType, winnerId);
                    winnerHasOne = true;
                }
            }

            await _context.SaveChangesAsync(ct);
        }

        private async Task MergeDocumentsAsync(Guid loserId, Guid winnerId, CancellationToken ct)
        {
            var loserDocs = await _context.ResearchDocuments
                .Where(d => d.EntityType == PrototypeEntityType && d.EntityId == loserId)
                .ToListAsync(ct);
            if (loserDocs.Count == 0) return;

            // Titles match ignoring case, and blank titles are left out, so untitled documents
            // always move. Example: a winner "Builder's Card" causes a loser "builder's card" to
            // be removed.
            var winnerTitles = new HashSet<string>(
                (await _context.ResearchDocuments
                    .Where(d => d.EntityType == PrototypeEntityType && d.EntityId == winnerId)
                    .Select(d => d.Title)
                    .ToListAsync(ct)).Where(t => !string.IsNullOrWhiteSpace(t)), StringComparer.OrdinalIgnoreCase);

            foreach (var doc in loserDocs)
            {
                if (!string.IsNullOrWhiteSpace(doc.Title) && winnerTitles.Contains(doc.Title))
                {
                    _context.ResearchDocuments.Remove(doc);
                    continue;
                }

                doc.RepointEntity(PrototypeEntityType, winnerId);
                if (!string.IsNullOrWhiteSpace(doc.Title)) winnerTitles.Add(doc.Title);
            }

            await _context.SaveChangesAsync(ct);
        }

        private async Task MergeExternalLinksAsync(Guid loserId, Guid winnerId, CancellationToken ct)
        {
            var loserLinks = await _context.ResearchExternalLinks
                .Where(l => l.EntityType == PrototypeEntityType && l.EntityId == loserId)
                .ToListAsync(ct);
            if (loserLinks.Count == 0) return;

            // Same scheme as documents, keyed on Url: the whole text is compared ignoring case and
            // nothing else, and blank URLs always move.
            var winnerUrls = new HashSet<string>(
                (await _context.ResearchExternalLinks
                    .Where(l => l.EntityType == PrototypeEntityType && l.EntityId == winnerId)
                    .Select(l => l.Url)
                    .ToListAsync(ct)).Where(u => !string.IsNullOrWhiteSpace(u)), StringComparer.OrdinalIgnoreCase);

            foreach (var link in loserLinks)
            {
                if (!string.IsNullOrWhiteSpace(link.Url) && winnerUrls.Contains(link.Url))
                {
                    _context.ResearchExternalLinks.Remove(link);
                    continue;
                }

                link.RepointEntity(PrototypeEntityType, winnerId);
                if (!string.IsNullOrWhiteSpace(link.Url)) winnerUrls.Add(link.Url);
            }

            await _context.SaveChangesAsync(ct);
        }

        private async Task MergeAliasesAsync(Guid loserId, Guid winnerId, CancellationToken ct)
        {
            var loserAliases = await _context.PrototypeEquipmentAliases.IgnoreQueryFilters()
                .Where(a => a.PrototypeEquipmentId == loserId && a.DeletedAt == null)
                .ToListAsync(ct);
            if (loserAliases.Count == 0) return;

            // The key set is built from every live winner alias through AliasKey and compared
            // ignoring case.
            var winnerKeys = new HashSet<string>(
                (await _context.PrototypeEquipmentAliases.IgnoreQueryFilters()
                    .Where(a => a.PrototypeEquipmentId == winnerId && a.DeletedAt == null)
                    .ToListAsync(ct)).Select(AliasKey), StringComparer.OrdinalIgnoreCase);

            foreach (var alias in loserAliases)
            {
                if (winnerKeys.Contains(AliasKey(alias)))
                {
                    _context.PrototypeEquipmentAliases.Remove(alias);
                    continue;
                }

                // Reset IsPrimary so the loser's primary flag doesn't collide
                // with the winner's existing primary alias.
                alias.SetPrimary(false);
                alias.Repoint(winnerId);
                // Recording the moved key means a later loser alias with the same key is removed
                // rather than moved.
                winnerKeys.Add(AliasKey(alias));
            }

            await _context.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Joins the four identifying fields with '|', and null fields become empty text. An alias
        /// with only road number "1234" keys as "||1234|", so it matches any other alias holding
        /// just that road number.
        /// </summary>
        private static string AliasKey(PrototypeEquipmentAlias a)
            => $"{a.IdentificationSystem}|{a.ReportingMark}|{a.RoadNumber}|{a.GlobalIdentifier}";

        private async Task RepointAssetsAsync(Guid loserId, Guid winnerId, CancellationToken ct)
        {
            // Live rolling stock only, with the DeletedAt check restated after IgnoreQueryFilters
            // as for the prototype loads.
            var rollingStocks = await _context.RollingStocks.IgnoreQueryFilters()
                .Where(rs => rs.PrototypeId == loserId && rs.DeletedAt == null)
                .ToListAsync(ct);

            foreach (var rs in rollingStocks)
            {
                // Relinks with the existing match confidence, substituting 0 when none was
                // recorded.
                rs.LinkToPrototype(winnerId, rs.PrototypeMatchConfidence ?? 0m);
            }

            if (rollingStocks.Count > 0) await _context.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Winner keeps its scalars where populated; fills any blank scalar
        /// field from the loser so a weaker winner doesn't lose good data.
        /// </summary>
        private static void ReconcileScalars(PrototypeEquipment loser, PrototypeEquipment winner)
        {
            // SetBuilderIdentity is called only when one of the pair is blank, and each side keeps
            // the winner's value unless that value is blank. On the merge path the gate has
            // already required both to be non-blank, so this block changes nothing there.
            if (string.IsNullOrWhiteSpace(winner.Builder) || string.IsNullOrWhiteSpace(winner.BuilderWorksNumber))
            {
                winner.SetBuilderIdentity(
                    string.IsNullOrWhiteSpace(winner.Builder) ? loser.Builder : winner.Builder,
                    string.IsNullOrWhiteSpace(winner.BuilderWorksNumber) ? loser.BuilderWorksNumber : winner.BuilderWorksNumber);
            }

            if (winner.YearBuilt == null && loser.YearBuilt != null)
            {
                // Only YearBuilt comes from the loser; the other arguments pass the winner's
                // current values back. The builder passed here is read after any fill from the
                // block above.
                winner.SetEquipmentDetails(winner.Builder, winner.Model, loser.YearBuilt, winner.Horsepower, winner.Specifications);
            }

            // The call fires only when one of these six fields is blank. MuseumCountry, RosterUrl
            // and PhotoAlbumUrl are filled from the loser only when that happens, not on their
            // own.
            if (string.IsNullOrWhiteSpace(winner.MuseumSource) || string.IsNullOrWhiteSpace(winner.MuseumLocation)
                || string.IsNullOrWhiteSpace(winner.CurrentStatus) || string.IsNullOrWhiteSpace(winner.History)
                || string.IsNullOrWhiteSpace(winner.MuseumAccessionNumber) || winner.MuseumOrganizationId == null)
            {
                winner.SetMuseumInformation(
                    string.IsNullOrWhiteSpace(winner.MuseumSource) ? loser.MuseumSource : winner.MuseumSource,
                    string.IsNullOrWhiteSpace(winner.MuseumLocation) ? loser.MuseumLocation : winner.MuseumLocation,
                    string.IsNullOrWhiteSpace(winner.MuseumCountry) ? loser.MuseumCountry : winner.MuseumCountry,
                    string.IsNullOrWhiteSpace(winner.CurrentStatus) ? loser.CurrentStatus : winner.CurrentStatus,
                    string.IsNullOrWhiteSpace(winner.RosterUrl) ? loser.RosterUrl : winner.RosterUrl,
                    string.IsNullOrWhiteSpace(winner.PhotoAlbumUrl) ? loser.PhotoAlbumUrl : winner.PhotoAlbumUrl,
                    string.IsNullOrWhiteSpace(winner.History) ? loser.History : winner.History,
                    winner.MuseumOrganizationId ?? loser.MuseumOrganizationId,
                    string.IsNullOrWhiteSpace(winner.MuseumAccessionNumber) ? loser.MuseumAccessionNumber : winner.MuseumAccessionNumber);
            }
        }
    }
}
