/*
 * Ensures the system organization holds one rule source document and one system rulebook for this
 * rule code, linked so that the rulebook's primary source is the document. HandleAsync resolves
 * the document by key, then the rulebook by citation, edition and EffectiveFrom, reusing found
 * rows and building missing ones from the class constants. After that it links the rulebook to the
 * document where needed and commits every pending change in one SaveChangesAsync call inside a
 * system-content scope. Both Ids and two existed-flags come back in the result.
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
/// An empty command, since the handler's constants supply every value it writes.
/// </summary>
public sealed record SeedScor1887DocumentCommand : ICommand<Result<SeedScor1887Result>>;

/// <summary>
/// The Ids are filled in every successful outcome, and the flags are true only for rows found
/// before this call ran.
/// </summary>
public sealed class SeedScor1887Result
{
    public Guid RuleSourceDocumentId { get; init; }
    public Guid SystemRulebookId { get; init; }
    public bool DocumentExisted { get; init; }
    public bool RulebookExisted { get; init; }
}

/// <summary>
/// Seeds the SCOR 1887 (Standard Code of the American Railway Association: Train Rules Adopted April 14,
/// 1887) RuleSourceDocument and matching SystemRulebook. Era: EarlyCommon per ADR-0006. License:
/// PublicDomain (138+ years since publication per Internet Archive hosting; 1887-04-14 US pre-1927;
/// verified via Internet Archive item standardcodeofam00amer).
///
/// Idempotent: re-running is a no-op when both rows already exist (verified by (OrganizationId,
/// Citation, Edition, EffectiveFrom)).
///
/// Authoring runs unauthenticated (zero theater policy — see SeedStateRulebookCommandHandler.cs for
/// the pattern). System content lives under NorraTia.Domain.Constants.SystemEntityIds.SystemOrganization.
/// </summary>
public sealed class SeedScor1887DocumentCommandHandler
    : ICommandHandler<SeedScor1887DocumentCommand, Result<SeedScor1887Result>>
{
    /// <summary>
    /// Used for every lookup and every created row, so only rows under the system organization are
    /// ever matched or written.
    /// </summary>
    private static readonly Guid SystemContentOrganizationId = SystemEntityIds.SystemOrganization;
    private static readonly DateOnly DocumentEffectiveDate = new(1887, 4, 14);
    /// <summary>
    /// Only the rulebook date belongs to the lookup key; changing it, RulebookCitation or
    /// RulebookEdition stops the next run from finding the stored rulebook, and a new one is
    /// created.
    /// </summary>
    private static readonly DateOnly RulebookEffectiveFrom = new(1887, 4, 14);

    private const string DocumentKey = "scor-1887";
    private const string DocumentTitle = "Standard Code of the American Railway Association: Train Rules Adopted April 14, 1887";
    private const string Jurisdiction = "US-Multi-Class-I";
    private const string Publisher = "American Railway Association";
    private const string SourceUrl = "https://archive.org/details/standardcodeofam00amer";

    private const string RulebookName = "Standard Code of the American Railway Association";
    private const string RulebookEdition = "1887";
    private const string RulebookCitation = "SCOR 1887";
    private const string RulebookLicense = "Public Domain (138+ years since 1887-04-14 publication; pre-1927; verified via Internet Archive)";

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SeedScor1887DocumentCommandHandler> _logger;

    public SeedScor1887DocumentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SeedScor1887DocumentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<SeedScor1887Result>> HandleAsync(
        SeedScor1887DocumentCommand command,
        CancellationToken cancellationToken = default)
    {
        // Ignoring query filters removes the global EF Core filters for this lookup, so the
        // DeletedAt test alone keeps soft-deleted documents out; a soft-deleted one therefore
        // causes a new document to be created.
        var existingDocument = await _context.RuleSourceDocuments
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                d => d.OrganizationId == SystemContentOrganizationId
                    && d.DocumentKey == DocumentKey
                    && d.DeletedAt == null,
                cancellationToken);

        var documentExisted = existingDocument is not null;
        // A stored document is kept exactly as found; the constants are used only when none
        // matches.
        var document = existingDocument ?? CreateDocument();

        if (!documentExisted)
        {
            _context.RuleSourceDocuments.Add(document);
        }

        // Name, license and era are not part of the match; if several rows match these columns,
        // whichever the database returns first is used, since no ordering is applied.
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
            era: RailroadEra.EarlyCommon,
            jurisdiction: Jurisdiction,
            effectiveFrom: RulebookEffectiveFrom,
            publisher: Publisher,
            license: RulebookLicense,
            aspectParadigm: AspectParadigm.CarriageMovement3Aspect);

        if (!rulebookExisted)
        {
            _context.SystemRulebooks.Add(rulebook);
        }

        // Trace: a first run creates both rows and links the rulebook to the new document Id; a
        // second run finds both rows with equal Ids and skips this call, so no change is written.
        // If the document had to be recreated, an existing rulebook is pointed at the new Id here.
        if (rulebook.PrimarySourceDocumentId != document.Id)
        {
            rulebook.LinkPrimarySource(document.Id);
        }

        // The scope lasts only for this save and is disposed even when SaveChangesAsync throws.
        using (_context.BeginSystemContentScope())
        {
            await _context.SaveChangesAsync(cancellationToken);
        }

        _logger.LogInformation(
            "Seeded SCOR 1887: documentId={DocumentId} (existed={DocumentExisted}), rulebookId={RulebookId} (existed={RulebookExisted})",
            document.Id, documentExisted, rulebook.Id, rulebookExisted);

        return Result<SeedScor1887Result>.Success(new SeedScor1887Result
        {
            RuleSourceDocumentId = document.Id,
            SystemRulebookId = rulebook.Id,
            DocumentExisted = documentExisted,
            RulebookExisted = rulebookExisted
        });
    }

    /// <summary>
    /// The explicit OverrideId call sets the document Id before saving, so HandleAsync can compare
    /// it with the rulebook's PrimarySourceDocumentId and link to it before SaveChangesAsync runs.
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
