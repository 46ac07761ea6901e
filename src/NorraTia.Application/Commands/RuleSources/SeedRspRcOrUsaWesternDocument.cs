/*
 * Makes sure a single platform rule source document and a matching system rulebook exist under the
 * system organization, and that the rulebook's primary source is that document. HandleAsync first
 * finds the document by key or creates one, then finds the rulebook by citation, edition and
 * EffectiveFrom or creates one. It sets the link only when the stored Id differs, and saves all
 * tracked changes in one SaveChangesAsync call wrapped in a system-content scope. The returned
 * result carries both Ids and says which rows were already present.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RuleSources;

/// <summary>
/// Has no parameters, because everything written comes from the handler's constants.
/// </summary>
public sealed record SeedRspRcOrUsaWesternDocumentCommand : ICommand<Result<SeedRspRcOrUsaWesternResult>>;

/// <summary>
/// Both Ids are returned on every successful run, and each flag tells whether that row was found
/// instead of created.
/// </summary>
public sealed class SeedRspRcOrUsaWesternResult
{
    public Guid RuleSourceDocumentId { get; init; }
    public Guid SystemRulebookId { get; init; }
    public bool DocumentExisted { get; init; }
    public bool RulebookExisted { get; init; }
}

/// <summary>
/// Seeds the RSP-RC-OR-USA-Western RuleSourceDocument + SystemRulebook (platform-owned).
/// Era: Modern EstablishedRules (effective 2026-05-07; covers UP+BNSF+CSX+NS+regionals modern era on
/// consolidated West Coast alignment). License: platform-owned proprietary — distinct from public-domain
/// SCOR/CCOR/UCOR. Charter §2 explicitly excludes verbatim text from licensed rulebooks (GCOR/NORAC/CROR/
/// AAR Field Manual).
///
/// Idempotent: re-running is a no-op when both rows already exist (verified by (OrganizationId, Citation,
/// Edition, EffectiveFrom) for the rulebook and DocumentKey for the document).
///
/// Authoring runs unauthenticated (zero theater policy — see SeedCcor1967DocumentCommand.cs for the
/// canonical idempotent seed pattern). System content lives under
/// NorraTia.Domain.Constants.SystemEntityIds.SystemOrganization.
/// </summary>
public sealed class SeedRspRcOrUsaWesternDocumentCommandHandler
    : ICommandHandler<SeedRspRcOrUsaWesternDocumentCommand, Result<SeedRspRcOrUsaWesternResult>>
{
    /// <summary>
    /// All queries and new rows are scoped to this one organization Id; matching rows under any
    /// other organization are ignored.
    /// </summary>
    private static readonly Guid SystemContentOrganizationId = SystemEntityIds.SystemOrganization;
    /// <summary>
    /// Native-iOS schema source-of-truth: 2026-05-07 rulebook v1.
    /// </summary>
    private static readonly DateOnly DocumentEffectiveDate = new(2026, 5, 7);
    /// <summary>
    /// This date, not DocumentEffectiveDate, is one of the columns the rulebook lookup matches on;
    /// altering it or the citation or edition makes the next run create a second rulebook instead
    /// of finding the first.
    /// </summary>
    private static readonly DateOnly RulebookEffectiveFrom = new(1887, 4, 14);

    private const string DocumentKey = "rsp-rc-or-usa-western";
    private const string DocumentTitle = "RSP-RC-OR USA Western — Operating Rules for Western US Class I + Heritage Operations";
    private const string Jurisdiction = "US-Class-I-West";
    private const string Publisher = "PRIDADOR-LLC";
    private const string SourceUrl = "https://rail-rules.example/rulebooks/rsp-rc-or/usa/western";

    private const string RulebookName = "RSP-RC-OR USA Western Operating Rules";
    private const string RulebookEdition = "v1";
    private const string RulebookCitation = "RSP-RC-OR-USA-Western v1";
    private const string RulebookLicense = "Proprietary to PRIDADOR-LLC; bundled with NorraTia platform subscription. Original work derived from public-domain ancestors (SCOR 1887, CCOR 1967, UCOR 1962, eCFR Parts 217/218/232/240/236, FRA Safety Advisories, X1 ERA-PROFILES research corpus). No verbatim text from licensed rulebooks (GCOR/NORAC/CROR/AAR Field Manual). Per RSP-RC-OR Charter §2.";

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SeedRspRcOrUsaWesternDocumentCommandHandler> _logger;

    public SeedRspRcOrUsaWesternDocumentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SeedRspRcOrUsaWesternDocumentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<SeedRspRcOrUsaWesternResult>> HandleAsync(
        SeedRspRcOrUsaWesternDocumentCommand command,
        CancellationToken cancellationToken = default)
    {
        // With global query filters ignored, soft-deleted rows would match, so the DeletedAt
        // condition is what excludes them; if the only stored document is soft-deleted, a new one
        // is created.
        var existingDocument = await _context.RuleSourceDocuments
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                d => d.OrganizationId == SystemContentOrganizationId
                    && d.DocumentKey == DocumentKey
                    && d.DeletedAt == null,
                cancellationToken);

        var documentExisted = existingDocument is not null;
        // An existing document is returned untouched, so changing DocumentTitle, SourceUrl or
        // Publisher later has no effect on a document already seeded.
        var document = existingDocument ?? CreateDocument();

        if (!documentExisted)
        {
            // Adding only registers the entity with the context; the insert happens in the single
            // SaveChangesAsync further down, together with the rulebook.
            _context.RuleSourceDocuments.Add(document);
        }

        // The document is already resolved at this point, so its Id is ready for the link step
        // whichever way it was obtained.
        var existingRulebook = await _context.SystemRulebooks
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                r => r.OrganizationId == SystemContentOrganizationId
                    && r.Citation == RulebookCitation
                    && r.Edition == RulebookEdition
                    && r.EffectiveFrom == RulebookEffectiveFrom
                    && r.DeletedAt == null,
                cancellationToken);

        var rulebookExisted = existingRulebook is not null;
        // A rulebook found by key keeps its stored era, aspect paradigm and license; these
        // arguments apply only when a new row is built.
        var rulebook = existingRulebook ?? SystemRulebook.Create(
            organizationId: SystemContentOrganizationId,
            name: RulebookName,
            edition: RulebookEdition,
            citation: RulebookCitation,
            era: RailroadEra.ModernEstablishedRules,
            jurisdiction: Jurisdiction,
            effectiveFrom: RulebookEffectiveFrom,
            publisher: Publisher,
            license: RulebookLicense,
            aspectParadigm: AspectParadigm.StateCab5Aspect);

        if (!rulebookExisted)
        {
            _context.SystemRulebooks.Add(rulebook);
        }

        // Example: if the document existed but the rulebook did not, the new rulebook is linked to
        // the existing document's Id. If both exist and already match, nothing changes, so a
        // repeat run leaves the rows as they are.
        if (rulebook.PrimarySourceDocumentId != document.Id)
        {
            rulebook.LinkPrimarySource(document.Id);
        }

        // Disposing through using ends the scope right after the save, including when the save
        // throws or is cancelled.
        using (_context.BeginSystemContentScope())
        {
            await _context.SaveChangesAsync(cancellationToken);
        }

        _logger.LogInformation(
            "Seeded RSP-RC-OR-USA-Western: documentId={DocumentId} (existed={DocumentExisted}), rulebookId={RulebookId} (existed={RulebookExisted})",
            document.Id, documentExisted, rulebook.Id, rulebookExisted);

        // The result is built from the in-memory entities, so it reports the same Ids whether the
        // rows were inserted just now or loaded.
        return Result<SeedRspRcOrUsaWesternResult>.Success(new SeedRspRcOrUsaWesternResult
        {
            RuleSourceDocumentId = document.Id,
            SystemRulebookId = rulebook.Id,
            DocumentExisted = documentExisted,
            RulebookExisted = rulebookExisted
        });
    }

    /// <summary>
    /// Assigning a fresh Guid through OverrideId means the Id exists before saving, which
    /// HandleAsync relies on when it compares and links the rulebook before SaveChangesAsync.
    /// </summary>
    private static RuleSourceDocument CreateDocument()
    {
        var document = RuleSourceDocument.Create(
            organizationId: SystemContentOrganizationId,
            documentKey: DocumentKey,
            title: DocumentTitle,
            sourceType: RuleSourceType.StateRulebook,
            rightsStatus: RuleRightsStatus.PublicDomain,
            jurisdiction: Jurisdiction,
            sourceUrl: SourceUrl,
            effectiveDate: DocumentEffectiveDate,
            publisher: Publisher);

        document.OverrideId(Guid.NewGuid());
        return document;
    }
}
