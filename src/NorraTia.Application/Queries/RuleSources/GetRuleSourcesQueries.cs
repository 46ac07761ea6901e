/*
 * Lists the current tenant's rule source documents with optional filters and paging, and returns a
 * failure result when there is no tenant context. The handler starts from the organization's
 * documents that are not soft-deleted and narrows them with one Where per supplied filter. It
 * counts the filtered set, then fetches a single sorted page. Each row is mapped to a DTO and
 * wrapped with the paging metadata.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.RuleSources;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.RuleSources;

public class ListRuleSourceDocumentsQuery : IQuery<Result<PagedResultDto<RuleSourceDocumentDto>>>
{
    public string? SearchTerm { get; set; }
    public RuleSourceType? SourceType { get; set; }
    public RuleRightsStatus? RightsStatus { get; set; }
    public RuleSourceDocumentStatus? Status { get; set; }
    public string? Jurisdiction { get; set; }
    public int? TitleNumber { get; set; }
    public string? PartNumber { get; set; }
    public DateOnly? EffectiveDate { get; set; }
    public bool IncludeSuperseded { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 25;
}

public class ListRuleSourceDocumentsQueryHandler : IQueryHandler<ListRuleSourceDocumentsQuery, Result<PagedResultDto<RuleSourceDocumentDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListRuleSourceDocumentsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<PagedResultDto<RuleSourceDocumentDto>>> HandleAsync(ListRuleSourceDocumentsQuery query, CancellationToken cancellationToken = default)
    {
        // Nothing is queried without a tenant id; a null id ends the call with a failure rather
        // than an exception.
        var organizationId = _tenantService.CurrentTenantId;
        if (organizationId == null)
            return Result<PagedResultDto<RuleSourceDocumentDto>>.Failure("No organization context");

        // Out-of-range paging is corrected instead of rejected: page 0 becomes 1, and page size 0
        // becomes 1 while 500 becomes 100. A page beyond the last one yields empty Items.
        var pageNumber = query.PageNumber < 1 ? 1 : query.PageNumber;
        var pageSize = Math.Clamp(query.PageSize, 1, 100);

        var documents = _context.RuleSourceDocuments
            .Where(d => d.OrganizationId == organizationId.Value && d.DeletedAt == null);

        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            var searchTerm = query.SearchTerm.Trim();
            // The nullable columns are null-checked before Contains so rows lacking those values
            // simply fail that clause.
            documents = documents.Where(d =>
                d.DocumentKey.Contains(searchTerm) ||
                d.Title.Contains(searchTerm) ||
                d.Jurisdiction.Contains(searchTerm) ||
                (d.PartNumber != null && d.PartNumber.Contains(searchTerm)) ||
                (d.PartName != null && d.PartName.Contains(searchTerm)) ||
                (d.Publisher != null && d.Publisher.Contains(searchTerm)));
        }

        if (query.SourceType.HasValue)
            documents = documents.Where(d => d.SourceType == query.SourceType.Value);

        if (query.RightsStatus.HasValue)
            documents = documents.Where(d => d.RightsStatus == query.RightsStatus.Value);

        // An explicit Status takes precedence over IncludeSuperseded, so Status=Superseded returns
        // superseded rows even when IncludeSuperseded is false. With neither set, superseded rows
        // are hidden.
        if (query.Status.HasValue)
            documents = documents.Where(d => d.Status == query.Status.Value);
        else if (!query.IncludeSuperseded)
            documents = documents.Where(d => d.Status != RuleSourceDocumentStatus.Superseded);

        if (!string.IsNullOrWhiteSpace(query.Jurisdiction))
        {
            var jurisdiction = query.Jurisdiction.Trim();
            documents = documents.Where(d => d.Jurisdiction == jurisdiction);
        }

        if (query.TitleNumber.HasValue)
            documents = documents.Where(d => d.TitleNumber == query.TitleNumber.Value);

        if (!string.IsNullOrWhiteSpace(query.PartNumber))
        {
            var partNumber = query.PartNumber.Trim();
            documents = documents.Where(d => d.PartNumber == partNumber);
        }

        if (query.EffectiveDate.HasValue)
            documents = documents.Where(d => d.EffectiveDate == query.EffectiveDate.Value);

        // Counted after all filters but before Skip and Take, so TotalCount covers every page, not
        // just this one.
        var totalCount = await documents.CountAsync(cancellationToken);
        // Newest import first, falling back to RetrievedAt when a document was never imported.
        // DocumentKey breaks ties so that pages stay stable between requests. For example, page 3
        // with size 25 skips 50 rows.
        var result = await documents
            .OrderByDescending(d => d.LastImportedAt ?? d.RetrievedAt)
            .ThenBy(d => d.DocumentKey)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        // TotalPages rounds up, so 51 matches at size 25 gives 3 pages. Zero matches gives 0
        // pages, not 1.
        return Result<PagedResultDto<RuleSourceDocumentDto>>.Success(new PagedResultDto<RuleSourceDocumentDto>
        {
            Items = result.Select(RuleSourceDtoMapper.ToDto).ToList(),
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalPages = totalCount == 0 ? 0 : (int)Math.Ceiling(totalCount / (double)pageSize)
        });
    }
}
