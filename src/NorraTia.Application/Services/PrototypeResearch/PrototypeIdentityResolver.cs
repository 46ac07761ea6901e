using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.PrototypeResearch;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// The AI-assist front door for prototype identity.
///
/// Flow for each resolve request, in priority order:
/// 1. Cheap local lookup by exact alias — if a match already exists,
///    return it without spending research budget.
/// 2. Research the equipment, then look up the cached row by the
///    researched mark+number.
/// 3. If the research identifies the equipment by (Builder,
///    BuilderWorksNumber) and that exact pair already lives on a
///    different row, merge the cached row into it.
/// 4. Record the request's identity as an alias on the resolved row.
/// 5. Persist the research facts (paint schemes, photos, service dates)
///    onto the resolved row.
/// </summary>
public class PrototypeIdentityResolver : IPrototypeIdentityResolver
{
    /// <summary>
    /// Sent as the entity-type argument when research facts are persisted, tagging them as
    /// belonging to a prototype row.
    /// </summary>
    private const string PrototypeEntityType = "Prototype";

    private readonly IPrototypeEquipmentRepository _repository;
    private readonly IPrototypeResearchService _research;
    private readonly IGrokResearchService _grok;
    private readonly IPrototypeMergeService _merge;
    private readonly ILogger<PrototypeIdentityResolver> _logger;

    public PrototypeIdentityResolver(
        IPrototypeEquipmentRepository repository,
        IPrototypeResearchService research,
        IGrokResearchService grok,
        IPrototypeMergeService merge,
        ILogger<PrototypeIdentityResolver> logger)
    {
        _repository = repository;
        _research = research;
        _grok = grok;
        _merge = merge;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Guid?> ResolveAsync(PrototypeResolveRequest request, CancellationToken ct = default)
    {
        // 1. Fast path — exact alias already on file.
        var existing = await _repository.FindByAliasAsync(
            request.IdentificationSystem,
            request.ReportingMark,
            request.RoadNumber,
            request.GlobalIdentifier,
            ct);
        if (existing is not null)
        {
            return existing.Id;
        }

        // 2. Slow path — research the equipment. Needs at least one mark to identify the railroad.
        var researchMark = request.ReportingMark ?? request.GlobalIdentifier;
        if (string.IsNullOrWhiteSpace(researchMark))
        {
            _logger.LogInformation(
                "Prototype resolve: no mark/global id supplied; cannot research.");
            return null;
        }

        var research = await _research.ResearchEquipmentAsync(
            researchMark,
            request.RoadNumber ?? string.Empty,
            ct);

        // 3a. Cheap second-chance match — another system may already have created
        //     the prototype under a different mark.
        var cached = await _repository.FindByMarkAndNumberAsync(
            research.ReportingMark,
            research.RoadNumber,
            ct);
        // When research yields no mark+number that is already stored, nothing is created here; the
        // call returns null and no alias is written.
        if (cached is null)
        {
            _logger.LogInformation(
                "Prototype resolve: research yielded no cacheable prototype for {Mark} {Number}.",
                researchMark, request.RoadNumber);
            return null;
        }

        var cachedId = cached.Id;
        var resolvedId = cachedId;

        // 3b. Identity-based merge. Road numbers can differ across systems, but
        //     the (Builder, BuilderWorksNumber) pair is the same equipment — so if
        //     a row with that pair already exists, merge the cached prototype into it.
        var builder = research.Builder;
        var works = research.BuilderWorksNumber;
        if (!string.IsNullOrWhiteSpace(builder) && !string.IsNullOrWhiteSpace(works))
        {
            var byWorks = await _repository.FindByBuilderWorksAsync(builder, works, ct);
            // Merging is skipped when the works match is the cached row itself, since merging a
            // row into itself has no meaning.
            if (byWorks is not null && byWorks.Id != cachedId)
            {
                // The cached row is passed first and the works match second; on success the works
                // match is the surviving row.
                var outcome = await _merge.MergeAsync(cachedId, byWorks.Id, ct);
                if (outcome.Status == MergeOutcomeStatus.Merged)
                {
                    resolvedId = byWorks.Id; // resolve to the surviving row
                }
                else
                {
                    // Merge refused — keep the cached row and make sure it carries the identity.
                    _logger.LogWarning(
                        "Prototype resolve: works-number match {WinnerId} not auto-merged ({Reason}); keeping cached {CachedId}.",
                        byWorks.Id, outcome.Reason, cachedId);
                    // When the merge is refused, the cached row stays the answer and takes on the
                    // researched builder identity, which may now match another row's pair.
                    await StampBuilderIdentityAsync(cached, builder, works, ct);
                }
            }
            else
            {
                await StampBuilderIdentityAsync(cached, builder, works, ct);
            }
        }

        // 4. Ensure the requested identity is recorded as an alias on the
        //    resolved prototype so the next import resolves instantly.
        await EnsureAliasAsync(resolvedId, request, ct);

        // 5. Persist the research facts (paints / photos / dates) to the resolved row.
        try
        {
            await _grok.ResearchAndPersistEquipmentAsync(
                resolvedId,
                research.ReportingMark,
                research.RoadNumber,
                request.EquipmentType,
                PrototypeEntityType,
                ct);
        }
        catch (Exception exc)
        {
            // Non-fatal: the prototype + alias are saved; facts can be filled by a later pass.
            _logger.LogWarning(exc,
                "Prototype resolve: failed to persist research facts to prototype {PrototypeId}.", resolvedId);
        }

        return resolvedId;
    }

    /// <summary>
    /// Ingest a prototype whose identity was already established by a scrape
    /// rather than by AI research:
    /// 1. Find an existing row by mark+number alias, else by the
    ///    (Builder, BuilderWorksNumber) pair. When present, gap-fill its
    ///    empty fields from the scrape (fill-only, never overwrites curated
    ///    data) and record the mark+number as an alias.
    /// 2. Otherwise create it, with the road number as its primary alias,
    ///    so AI resolution later hits the fast path.
    /// Returns the canonical id, or <see langword="null"/> when there is
    /// neither a mark+number nor a builder+works pair to key on.
    /// </summary>
    public async Task<Guid?> UpsertKnownPrototypeAsync(PrototypeEquipment scraped, CancellationToken ct = default)
    {
        var system = scraped.IdentificationSystem.ToString();
        var mark = scraped.ReportingMark;
        var number = scraped.RoadNumber;
        var builder = scraped.Builder;
        var works = scraped.BuilderWorksNumber;

        var hasMarkNumber = !string.IsNullOrWhiteSpace(mark) && !string.IsNullOrWhiteSpace(number);
        var hasBuilderWorks = !string.IsNullOrWhiteSpace(builder) && !string.IsNullOrWhiteSpace(works);
        if (!hasMarkNumber && !hasBuilderWorks)
        {
            _logger.LogInformation(
                "Upsert known prototype: no mark+number and no builder+works; cannot place {Display}.",
                scraped.GetDisplayName());
            return null;
        }

        PrototypeEquipment? existing = null;
        // The alias lookup is tried before builder+works; a mark+number hit wins even when the
        // scrape's works pair points at another row.
        if (hasMarkNumber)
        {
            // The global identifier is passed as null, so only system, mark and number take part
            // in this match.
            existing = await _repository.FindByAliasAsync(system, mark, number, null, ct);
        }
        if (existing is null && hasBuilderWorks)
        {
            existing = await _repository.FindByBuilderWorksAsync(builder!, works!, ct);
        }

        if (existing is not null)
        {
            await GapFillAsync(existing, scraped, ct);
            if (hasMarkNumber)
            {
                await EnsureKnownAliasAsync(existing.Id, system, mark!, number!, ct);
            }
            return existing.Id;
        }

        // Only new rows store the scrape as given; existing rows are changed only by gap-filling,
        // never overwritten.
        await _repository.AddAsync(scraped, ct);
        if (hasMarkNumber)
        {
            // A new row's first alias is marked primary, so later resolves by this mark+number
            // take the fast path.
            await _repository.AddAliasAsync(PrototypeEquipmentAlias.Create(
                scraped.Id, system, mark!, number!, isPrimary: true), ct);
        }
        // One save covers both the new row and its alias.
        await _repository.SaveChangesAsync(ct);
        return scraped.Id;
    }

    /// <summary>Fill empty fields on an existing prototype from a scraped candidate (never overwrite non-empty).</summary>
    private async Task GapFillAsync(PrototypeEquipment existing, PrototypeEquipment scraped, CancellationToken ct)
    {
        var changed = false;

        // Builder and works number are filled as a pair; any part already present is kept and only
        // a blank part takes the scraped value.
        if (string.IsNullOrWhiteSpace(existing.Builder) || string.IsNullOrWhiteSpace(existing.BuilderWorksNumber))
        {
            var builder = !string.IsNullOrWhiteSpace(existing.Builder) ? existing.Builder : scraped.Builder;
            var works = !string.IsNullOrWhiteSpace(existing.BuilderWorksNumber)
                ? existing.BuilderWorksNumber
                : scraped.BuilderWorksNumber;
            // Writes only when the scrape really supplies a missing part, so an all-blank scrape
            // leaves changed false.
            if ((string.IsNullOrWhiteSpace(existing.Builder) && !string.IsNullOrWhiteSpace(scraped.Builder))
                || (string.IsNullOrWhiteSpace(existing.BuilderWorksNumber)
                    && !string.IsNullOrWhiteSpace(scraped.BuilderWorksNumber)))
            {
                existing.SetBuilderIdentity(builder, works);
                changed = true;
            }
        }

        if (existing.YearBuilt is null && scraped.YearBuilt is not null)
        {
            // All other arguments pass the existing values back in, so only YearBuilt changes.
            existing.SetEquipmentDetails(
                existing.Builder,
                existing.Model,
                scraped.YearBuilt,
                existing.Horsepower,
                existing.Specifications);
            changed = true;
        }

        // Any one blank field that the scrape can fill triggers a single rewrite of all museum
        // fields.
        if ((string.IsNullOrWhiteSpace(existing.MuseumSource) && !string.IsNullOrWhiteSpace(scraped.MuseumSource))
            || (string.IsNullOrWhiteSpace(existing.MuseumLocation) && !string.IsNullOrWhiteSpace(scraped.MuseumLocation))
            || (string.IsNullOrWhiteSpace(existing.MuseumCountry) && !string.IsNullOrWhiteSpace(scraped.MuseumCountry))
            || (string.IsNullOrWhiteSpace(existing.CurrentStatus) && !string.IsNullOrWhiteSpace(scraped.CurrentStatus))
            || (string.IsNullOrWhiteSpace(existing.RosterUrl) && !string.IsNullOrWhiteSpace(scraped.RosterUrl))
            || (string.IsNullOrWhiteSpace(existing.MuseumAccessionNumber)
                && !string.IsNullOrWhiteSpace(scraped.MuseumAccessionNumber)))
        {
            // The ?? operators fall back only on null; an existing empty or whitespace string is
            // kept and not replaced by the scraped value.
            existing.SetMuseumInformation(
                existing.MuseumSource ?? scraped.MuseumSource,
                existing.MuseumLocation ?? scraped.MuseumLocation,
                existing.MuseumCountry ?? scraped.MuseumCountry,
                existing.CurrentStatus ?? scraped.CurrentStatus,
                existing.RosterUrl ?? scraped.RosterUrl,
                existing.PhotoAlbumUrl ?? scraped.PhotoAlbumUrl,
                existing.History ?? scraped.History,
                null,
                museumAccessionNumber: string.IsNullOrWhiteSpace(existing.MuseumAccessionNumber)
                    ? scraped.MuseumAccessionNumber
                    : null);
            changed = true;
        }

        // Nothing is saved when no field was filled, so a repeat upsert of the same scrape writes
        // nothing.
        if (changed)
        {
            await _repository.UpdateAsync(existing, ct);
            await _repository.SaveChangesAsync(ct);
        }
    }

    /// <summary>Record a scrape-known mark+number as an alias on an existing prototype so the next import hits the alias fast path.</summary>
    private async Task EnsureKnownAliasAsync(Guid prototypeId, string system, string mark, string number, CancellationToken ct)
    {
        var aliases = await _repository.GetAliasesAsync(prototypeId, ct);
        // Matching ignores case, so case-only variants of an alias never create a duplicate.
        if (aliases.Any(a =>
                string.Equals(a.IdentificationSystem, system, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.ReportingMark, mark, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.RoadNumber, number, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        await _repository.AddAliasAsync(PrototypeEquipmentAlias.Create(
            prototypeId, system, mark, number, isPrimary: aliases.Count == 0), ct);
        await _repository.SaveChangesAsync(ct);
    }

    /// <summary>Ensure a fresh Builder+WorksNumber is persisted on the cached prototype.</summary>
    private async Task StampBuilderIdentityAsync(
        PrototypeEquipment prototype,
        string builder,
        string works,
        CancellationToken ct)
    {
        // Ignoring case, a matching pair skips the write entirely, so calling this again with the
        // same pair costs no save.
        if (string.Equals(prototype.Builder, builder, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(prototype.BuilderWorksNumber, works, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        prototype.SetBuilderIdentity(builder, works);
        await _repository.UpdateAsync(prototype, ct);
        await _repository.SaveChangesAsync(ct);
    }

    /// <summary>Ensure the originating (marks, number) pair is recorded as an alias.</summary>
    private async Task EnsureAliasAsync(Guid resolvedId, PrototypeResolveRequest request, CancellationToken ct)
    {
        var aliases = await _repository.GetAliasesAsync(resolvedId, ct);
        // All four fields must match, so a request that adds or drops a global identifier records
        // a new alias beside the old one.
        if (aliases.Any(a =>
                string.Equals(a.IdentificationSystem, request.IdentificationSystem, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.ReportingMark, request.ReportingMark, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.RoadNumber, request.RoadNumber, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.GlobalIdentifier, request.GlobalIdentifier, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var alias = PrototypeEquipmentAlias.Create(
            resolvedId,
            request.IdentificationSystem,
            request.ReportingMark,
            request.RoadNumber,
            request.GlobalIdentifier,
            isPrimary: aliases.Count == 0);

        await _repository.AddAliasAsync(alias, ct);
        await _repository.SaveChangesAsync(ct);
    }
}
