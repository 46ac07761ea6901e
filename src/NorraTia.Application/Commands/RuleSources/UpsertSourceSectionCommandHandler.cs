/*
 * Validates an upsert request for one section of a rule source document, then inserts or updates
 * the matching row, keyed on the document id and the trimmed section number. The handler checks
 * that the document exists and, when one is given, that the parent section exists. These lookups
 * bypass global query filters and exclude soft-deleted rows by hand. The heading and body are
 * normalised before hashing, so the same input yields the same ContentHash on either path. Changes
 * are saved inside the context's system content scope. Validation problems come back as failure
 * results, not exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RuleSources;

public sealed class UpsertSourceSectionCommandHandler
    : ICommandHandler<UpsertSourceSectionCommand, Common.Result<UpsertSourceSectionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpsertSourceSectionCommandHandler> _logger;

    public UpsertSourceSectionCommandHandler(
        IApplicationDbContext context,
        ILogger<UpsertSourceSectionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Common.Result<UpsertSourceSectionResult>> HandleAsync(
        UpsertSourceSectionCommand command,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any query. A whitespace-only SectionNumber fails here instead of
        // being trimmed to an empty key.
        if (command.DocumentId == Guid.Empty)
            return Common.Result<UpsertSourceSectionResult>.Failure("DocumentId is required");
        if (string.IsNullOrWhiteSpace(command.SectionNumber))
            return Common.Result<UpsertSourceSectionResult>.Failure("SectionNumber is required");

        // The trimmed number is used for lookup, storage and the default heading, so " 4.1 " and
        // "4.1" match the same row.
        var sectionNumber = command.SectionNumber.Trim();

        // Document must exist (tenant-agnostic).
        var document = await _context.RuleSourceDocuments
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                d => d.Id == command.DocumentId && d.DeletedAt == null,
                cancellationToken);
        // IgnoreQueryFilters disables global filters, so a document from another organization is
        // still found. DeletedAt is checked explicitly so that soft-deleted documents are still
        // rejected.
        if (document is null)
            return Common.Result<UpsertSourceSectionResult>.Failure(
                $"RuleSourceDocument {command.DocumentId} not found");

        var organizationId = document.OrganizationId;

        // Optional parent-section existence check (only if a parent number
        // is supplied; null is the lazy-skip path for flat hierarchies).
        if (!string.IsNullOrWhiteSpace(command.ParentSectionNumber))
        {
            var parentNumber = command.ParentSectionNumber.Trim();
            // Only existence is checked, within the same document and among non-deleted sections,
            // so a parent must be saved before its children.
            var parentExists = await _context.RuleSourceSections
                .IgnoreQueryFilters()
                .AnyAsync(
                    s => s.RuleSourceDocumentId == command.DocumentId
                         && s.SectionNumber == parentNumber
                         && s.DeletedAt == null,
                    cancellationToken);
            if (!parentExists)
                return Common.Result<UpsertSourceSectionResult>.Failure(
                    $"Parent section '{parentNumber}' not found in document {command.DocumentId}");
        }

        // A blank heading becomes "Section " plus the trimmed number; for example, number "2.3"
        // gives "Section 2.3", and that default is what gets hashed and stored. A null BodyText is
        // stored and hashed as empty.
        var effectiveHeading = string.IsNullOrWhiteSpace(command.Heading)
            ? $"Section {sectionNumber}"
            : command.Heading.Trim();
        var effectiveBodyText = command.BodyText ?? string.Empty;
        var contentHash = ComputeContentHash(effectiveHeading, effectiveBodyText);

        // Idempotent upsert on (RuleSourceDocumentId, SectionNumber).
        var existing = await _context.RuleSourceSections
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                s => s.RuleSourceDocumentId == command.DocumentId
                     && s.SectionNumber == sectionNumber
                     && s.DeletedAt == null,
                cancellationToken);

        bool created;
        RuleSourceSection section;
        // The lookup matches the exact trimmed number among non-deleted rows. A soft-deleted
        // section with the same number is ignored, so a new row is inserted alongside it.
        if (existing is null)
        {
            // Insert path: the SectionNumber also serves as the anchorCode.
            var insertOrganizationId = organizationId == Guid.Empty
                ? Guid.NewGuid()
                : organizationId;

            // When the document's OrganizationId is Guid.Empty, Create receives a freshly
            // generated id. Either way, the property is then set back to the document's value
            // before the entity is added. The section number is passed as both sectionKey and
            // sectionNumber.
            section = RuleSourceSection.Create(
                organizationId: insertOrganizationId,
                ruleSourceDocumentId: command.DocumentId,
                sectionKey: sectionNumber,
                sectionNumber: sectionNumber,
                heading: effectiveHeading,
                sortOrder: command.SortOrder,
                fullText: effectiveBodyText,
                contentHash: contentHash);

            // The stored OrganizationId is always the document's own.
            section.OrganizationId = organizationId;

            _context.RuleSourceSections.Add(section);
            created = true;
        }
        else
        {
            // Update path: reuse the row; refresh mutable fields (Heading,
            // BodyText, ContentHash, SortOrder, AnchorCode in case operator
            // re-uploads with sections renumbered).
            existing.Refresh(
                sectionNumber: sectionNumber,
                heading: effectiveHeading,
                sortOrder: command.SortOrder,
                fullText: effectiveBodyText,
                contentHash: contentHash);
            // The existing row is reused, so its Id is returned unchanged. Created is false even
            // when nothing differs and the hash is the same.
            section = existing;
            created = false;
        }

        // The scope is disposed right after the save, so it covers only this SaveChangesAsync
        // call.
        using (_context.BeginSystemContentScope())
        {
            await _context.SaveChangesAsync(cancellationToken);
        }

        _logger.LogInformation(
            "Upserted RuleSourceSection {SectionNumber} for document {DocumentId}: sectionId={SectionId}, created={Created}",
            sectionNumber, command.DocumentId, section.Id, created);

        return Common.Result<UpsertSourceSectionResult>.Success(new UpsertSourceSectionResult
        {
            SectionId = section.Id,
            Created = created,
        });
    }

    /// <summary>
    /// Hashes the heading, a newline and the body as UTF-8 with SHA-256 and returns 64 lowercase
    /// hex characters. The newline keeps heading "a" with body "bc" distinct from heading "ab" with
    /// body "c".
    /// </summary>
    private static string ComputeContentHash(string heading, string bodyText)
    {
        var combined = heading + "\n" + bodyText;
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(combined));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
