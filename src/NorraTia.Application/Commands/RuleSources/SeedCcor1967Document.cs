/*
 * Makes sure one rule source document and one system rulebook exist under the system organization,
 * with the rulebook pointing at the document as its primary source. HandleAsync looks up each row
 * by its own key. It reuses a row it finds, or builds a new one from the class constants. It then
 * links the two and writes every pending change with one SaveChangesAsync call inside a
 * system-content scope. The document is resolved first because the link needs its Id, and the
 * result reports both Ids and whether each row was already there.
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
/// Carries no data; every value the handler writes comes from constants in the handler.
/// </summary>
public sealed record SeedCcor1967DocumentCommand : ICommand<Result<SeedCcor1967Result>>;

/// <summary>
/// The Ids are set whether the rows were found or created, while each flag is true only for a row
/// that existed before this call.
/// </summary>
public sealed class SeedCcor1967Result
{
    public Guid RuleSourceDocumentId { get; init; }
    public Guid SystemRulebookId { get; init; }
    public bool DocumentExisted { get; init; }
    public bool RulebookExisted { get; init; }
}

/// <summary>
/// Seeds the CCOR 1967 (Consolidated Code of Operating Rules, 1967 edition) RuleSourceDocument and
/// matching SystemRulebook. Era: MidCenturyStandard (effective 1967-06-01). License: PublicDomain
/// pending rights-holder confirmation per ADR-0169 Open Question (Association of American Railroads
/// successor entities may hold trademark on the rule text).
///
/// Idempotent: re-running is a no-op when both rows already exist (verified by (OrganizationId,
/// Citation, Edition, EffectiveFrom) for the rulebook and DocumentKey for the document).
///
/// Authoring runs unauthenticated (zero theater policy — see SeedStateRulebookCommandHandler.cs for
/// the pattern). System content lives under NorraTia.Domain.Constants.SystemEntityIds.SystemOrganization.
/// </summary>
public sealed class SeedCcor1967DocumentCommandHandler
    : ICommandHandler<SeedCcor1967DocumentCommand, Result<SeedCcor1967Result>>
{
    /// <summary>
    /// Every lookup and every created row uses this organization, so rows with the same keys in
    /// other organizations are never matched.
    /// </summary>
    private static readonly Guid SystemContentOrganizationId = SystemEntityIds.SystemOrganization;
    private static readonly DateOnly DocumentEffectiveDate = new(1967, 6, 1);
    /// <summary>
    /// Unlike DocumentEffectiveDate, this value is part of the rulebook lookup key, so changing it
    /// makes the next run miss the stored rulebook and create another one.
    /// </summary>
    private static readonly DateOnly RulebookEffectiveFrom = new(1967, 1, 1);

    private const string DocumentKey = "ccor-1967";
    private const string DocumentTitle = "Consolidated Code of Operating Rules, 1967 Edition";
    private const string Jurisdiction = "US-Multi-Class-I";
    private const string Publisher = "Association of American Railroads";
    private const string SourceUrl = "https://www.gn-npjointarchive.org/GN_Misc/ccor_1967.pdf";

    private const string RulebookName = "Consolidated Code of Operating Rules";
    private const string RulebookEdition = "1967";
    private const string RulebookCitation = "CCOR 1967";
    private const string RulebookLicense = "Public Domain (pending Copyright Office renewal-record verification — see ADR-0169 Open Question 'Copyright renewal verification path')";

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SeedCcor1967DocumentCommandHandler> _logger;

    public SeedCcor1967DocumentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SeedCcor1967DocumentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<SeedCcor1967Result>> HandleAsync(
        SeedCcor1967DocumentCommand command,
        CancellationToken cancellationToken = default)
    {
        // IgnoreQueryFilters turns off the global EF Core filters for this query, so only the
        // explicit DeletedAt check keeps soft-deleted rows out; a soft-deleted document therefore
        // leads to a new one being created.
        var existingDocument = await _context.RuleSourceDocuments
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                d => d.OrganizationId == SystemContentOrganizationId
                    && d.DocumentKey == DocumentKey
                    && d.DeletedAt == null,
                cancellationToken);

        var documentExisted = existingDocument is not null;
        // A found document is reused as stored, so later edits to the title, URL or publisher
        // constants never reach rows already seeded.
        var document = existingDocument ?? CreateDocument();

        if (!documentExisted)
        {
            _context.RuleSourceDocuments.Add(document);
        }

        // Only these key columns are compared, not name or license; if several rows match, the one
        // the database returns first is used, because no order is given.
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
        var rulebook = existingRulebook ?? SystemRulebook.Create(
            organizationId: SystemContentOrganizationId,
            name: RulebookName,
            edition: RulebookEdition,
            citation: RulebookCitation,
            era: RailroadEra.MidCenturyStandard,
            jurisdiction: Jurisdiction,
            effectiveFrom: RulebookEffectiveFrom,
            publisher: Publisher,
            license: RulebookLicense,
            aspectParadigm: AspectParadigm.CarriageMovement3Aspect);

        if (!rulebookExisted)
        {
            _context.SystemRulebooks.Add(rulebook);
        }

        // Trace: on a first run both rows are new and the rulebook is linked to the new document
        // Id; on a rerun both are found with matching Ids, so the call is skipped and this handler
        // adds nothing to save. If the document was recreated, an existing rulebook is repointed
        // to it here.
        if (rulebook.PrimarySourceDocumentId != document.Id)
        {
            rulebook.LinkPrimarySource(document.Id);
        }

        // The using block disposes the scope as soon as the save completes or throws, so the scope
        // covers only this write.
        using (_context.BeginSystemContentScope())
        {
            await _context.SaveChangesAsync(cancellationToken);
        }

        _logger.LogInformation(
            "Seeded CCOR 1967: documentId={DocumentId} (existed={DocumentExisted}), rulebookId={RulebookId} (existed={RulebookExisted})",
            document.Id, documentExisted, rulebook.Id, rulebookExisted);

        return Result<SeedCcor1967Result>.Success(new SeedCcor1967Result
        {
            RuleSourceDocumentId = document.Id,
            SystemRulebookId = rulebook.Id,
            DocumentExisted = documentExisted,
            RulebookExisted = rulebookExisted
        });
    }

    /// <summary>
    /// OverrideId gives the document its Id before anything is saved, so document.Id can already be
    /// compared and passed to LinkPrimarySource in HandleAsync.
    /// </summary>
    private static RuleSourceDocument CreateDocument()
    {
        var document = RuleSourceDocument.Create(
            organizationId: SystemContentOrganizationId,
            documentKey: DocumentKey,
            title: DocumentTitle,
            sourceType: RuleSourceType.StateRulebook,
            rightsStatus: RuleRightsStatus.PublicDomainPendingVerification,
            jurisdiction: Jurisdiction,
            sourceUrl: SourceUrl,
            effectiveDate: DocumentEffectiveDate,
            publisher: Publisher);

        document.OverrideId(Guid.NewGuid());
        return document;
    }
}
