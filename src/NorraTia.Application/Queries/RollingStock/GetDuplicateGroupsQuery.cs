/*
 * Defines the paged list query for duplicate groups, its row DTO and the handler that answers it.
 * The handler scopes groups to the current organization and can narrow them by status. It counts
 * the matches, then fetches one page newest first and projects each group to a row with its member
 * count. Without a tenant it returns an empty page rather than failing.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Query for duplicate groups with pagination and filtering.
/// </summary>
public class GetDuplicateGroupsQuery : IQuery<PagedResultDto<DuplicateGroupListItemDto>>
{
    public DuplicateStatus? Status { get; set; } // null = all statuses
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class DuplicateGroupListItemDto
{
    public Guid GroupId { get; set; }
    public Guid ParentItemId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Confidence { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public int MemberCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class GetDuplicateGroupsHandler : IQueryHandler<GetDuplicateGroupsQuery, PagedResultDto<DuplicateGroupListItemDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetDuplicateGroupsHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<PagedResultDto<DuplicateGroupListItemDto>> HandleAsync(GetDuplicateGroupsQuery query, CancellationToken cancellationToken)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            // A missing tenant yields a default PagedResultDto, not an error, so callers see an
            // empty list.
            return new PagedResultDto<DuplicateGroupListItemDto>();
        }

        var groupsQuery = _context.DuplicateGroups
            .Include(g => g.Members)
            .Where(g => g.OrganizationId == tenantId.Value);

        if (query.Status.HasValue)
        {
            groupsQuery = groupsQuery.Where(g => g.Status == query.Status.Value);
        }

        // The total is counted before paging, so TotalCount covers every matching group while
        // Items holds only one page.
        var total = await groupsQuery.CountAsync(cancellationToken);
        // Paging is one-based: Page 3 with PageSize 20 skips 40 rows and takes rows 41 to 60 of
        // the CreatedAt-descending order.
        var groups = await groupsQuery
            .OrderByDescending(g => g.CreatedAt)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(g => new DuplicateGroupListItemDto
            {
                GroupId = g.Id,
                ParentItemId = g.ParentItemId,
                Status = g.Status.ToString(),
                Confidence = g.ConfidenceLevel.ToString(),
                Method = g.DetectionMethod.ToString(),
                MemberCount = g.Members.Count,
                CreatedAt = g.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // PageNumber and PageSize echo the request values, not the number of rows actually
        // returned.
        return new PagedResultDto<DuplicateGroupListItemDto>
        {
            Items = groups,
            TotalCount = total,
            PageNumber = query.Page,
            PageSize = query.PageSize
        };
    }
}
