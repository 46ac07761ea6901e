/*
 * Looks up one rule source document in the current tenant's organization and returns it as a DTO,
 * optionally with its sections, their citations and its retrieval records. The tenant and the id
 * are checked first, then the document is resolved, then one extra query runs for each requested
 * child collection. Every query filters by the same organization and skips rows whose DeletedAt is
 * set. Citations are loaded only when sections are also requested, because they are attached to
 * the section DTOs.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RuleSources;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RuleSources;

public class GetRuleSourceDocumentQueryHandler : IQueryHandler<GetRuleSourceDocumentQuery, Result<RuleSourceDocumentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRuleSourceDocumentQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<RuleSourceDocumentDto>> HandleAsync(
        GetRuleSourceDocumentQuery query,
        CancellationToken cancellationToken = default)
    {
        // Without a tenant id the handler fails before touching the database.
        var organizationId = _tenantService.CurrentTenantId;
        if (!organizationId.HasValue)
        {
            return Result<RuleSourceDocumentDto>.Failure("No organization context");
        }

        if (string.IsNullOrWhiteSpace(query.DocumentId))
        {
            return Result<RuleSourceDocumentDto>.Failure("Document id is required");
        }

        // The trimmed id is used for both the Guid parse and the string comparisons, so " abc "
        // matches a key of "abc".
        var documentId = query.DocumentId.Trim();

        var baseQuery = _context.RuleSourceDocuments
            .Where(d => d.OrganizationId == organizationId.Value && d.DeletedAt == null);

        RuleSourceDocument? document;
        // An id that parses as a Guid is matched only against Id, never against PublicId or
        // DocumentKey. Any other id matches either PublicId or DocumentKey.
        if (Guid.TryParse(documentId, out var id))
        {
            document = await baseQuery.FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
        }
        else
        {
            document = await baseQuery.FirstOrDefaultAsync(
                d => d.PublicId == documentId || d.DocumentKey == documentId,
                cancellationToken);
        }

        if (document == null)
        {
            return Result<RuleSourceDocumentDto>.Failure("Rule source document not found");
        }

        var dto = RuleSourceDtoMapper.ToDto(document);

        if (query.IncludeSections)
        {
            // Sections are ordered by SortOrder, and SectionNumber breaks ties between equal
            // SortOrder values.
            var sections = await _context.RuleSourceSections
                .Where(s => s.OrganizationId == organizationId.Value
                    && s.RuleSourceDocumentId == document.Id
                    && s.DeletedAt == null)
                .OrderBy(s => s.SortOrder)
                .ThenBy(s => s.SectionNumber)
                .ToListAsync(cancellationToken);

            dto.Sections = sections.Select(RuleSourceDtoMapper.ToDto).ToList();

            // With zero sections this query is skipped, since its list of section ids would be
            // empty.
            if (query.IncludeCitations && dto.Sections.Count > 0)
            {
                var sectionIds = dto.Sections.Select(s => s.Id).ToList();
                var citations = await _context.RuleSourceCitations
                    .Where(c => c.OrganizationId == organizationId.Value
                        && sectionIds.Contains(c.RuleSourceSectionId)
                        && c.DeletedAt == null)
                    .OrderBy(c => c.SortOrder)
                    .ThenBy(c => c.CitationText)
                    .ToListAsync(cancellationToken);

                // Citations are grouped by their section id, so each section receives only its own
                // citations, still in SortOrder then CitationText order. Sections with no
                // citations are left unchanged.
                var byParent = citations.GroupBy(c => c.RuleSourceSectionId)
                    .ToDictionary(g => g.Key, g => g.Select(RuleSourceDtoMapper.ToDto).ToList());

                foreach (var section in dto.Sections)
                {
                    if (byParent.TryGetValue(section.Id, out var list))
                    {
                        section.Citations = list;
                    }
                }
            }
        }

        if (query.IncludeRetrievals)
        {
            // Retrievals are listed newest first by RetrievedAt.
            var retrievals = await _context.RuleSourceRetrievals
                .Where(r => r.OrganizationId == organizationId.Value
                    && r.RuleSourceDocumentId == document.Id
                    && r.DeletedAt == null)
                .OrderByDescending(r => r.RetrievedAt)
                .ToListAsync(cancellationToken);

            dto.Retrievals = retrievals.Select(RuleSourceDtoMapper.ToDto).ToList();
        }

        return Result<RuleSourceDocumentDto>.Success(dto);
    }
}
