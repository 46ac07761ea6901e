using Microsoft.EntityFrameworkCore;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Kits;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Kits;

/// <summary>
/// Query to list rolling stock kits for an organization with optional filtering.
/// </summary>
public class ListKitsQuery : IQuery<PagedResultDto<KitSummaryDto>>
{
    /// <summary>
    /// Search term for filtering by name or description.
    /// </summary>
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Filter by kit category.
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Filter by tags (kits containing any of the specified tags).
    /// </summary>
    public List<string>? Tags { get; set; }

    /// <summary>
    /// Filter by active status.
    /// </summary>
    public bool? IsActive { get; set; }

    /// <summary>
    /// Sort field: name, created, updated.
    /// </summary>
    public string? SortBy { get; set; }

    /// <summary>
    /// Sort direction: true for descending, false for ascending.
    /// </summary>
    public bool SortDescending { get; set; }

    /// <summary>
    /// Page number (1-based).
    /// </summary>
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Page size.
    /// </summary>
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// Handler for listing kits with pagination and filtering.
/// </summary>
public class ListKitsQueryHandler : IQueryHandler<ListKitsQuery, PagedResultDto<KitSummaryDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly global::Microsoft.Extensions.Logging.ILogger<ListKitsQueryHandler> _logger;

    public ListKitsQueryHandler(
        IApplicationDbContext context,
        global::Microsoft.Extensions.Logging.ILogger<ListKitsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<PagedResultDto<KitSummaryDto>> HandleAsync(
        ListKitsQuery query,
        CancellationToken cancellationToken)
    {
        // Every later filter narrows this one query, so kits are only ever read within the current
        // organization; without a tenant the request fails instead of returning everything.
        var orgId = _context.CurrentTenantId
            ?? throw new InvalidOperationException("No organization context available");

        var baseQuery = _context.Kits
            .Where(k => k.OrganizationId == orgId);

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // Trimmed so leading or trailing spaces in the box don't stop matches; whether
            // Contains is case-sensitive depends on the database collation.
            var searchTerm = query.SearchTerm.Trim();
            baseQuery = baseQuery.Where(k =>
                k.Name.Contains(searchTerm) ||
                (k.Description != null && k.Description.Contains(searchTerm)));
        }

        // Apply category filter
        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            baseQuery = baseQuery.Where(k => k.Category == query.Category);
        }

        // Apply active status filter
        if (query.IsActive.HasValue)
        {
            if (query.IsActive.Value)
            {
                // "Active" here means not soft-deleted; IsActive false returns only deleted kits,
                // and leaving it null returns both.
                baseQuery = baseQuery.Where(k => k.DeletedAt == null);
            }
            else
            {
                baseQuery = baseQuery.Where(k => k.DeletedAt != null);
            }
        }

        // Apply tags filter (contains any)
        if (query.Tags != null && query.Tags.Count > 0)
        {
            // A kit matches if it has any one of the requested tags, not all of them.
            baseQuery = baseQuery.Where(k => 
                k.Tags.Any(t => query.Tags.Contains(t)));
        }

        // Apply sorting
        var sortBy = string.IsNullOrWhiteSpace(query.SortBy) ? "name" : query.SortBy.ToLowerInvariant();
        var isDescending = query.SortDescending;

        // An unknown or empty sort field falls back to name, so bad input never fails the request.
        baseQuery = sortBy switch
        {
            "created" => isDescending ? baseQuery.OrderByDescending(k => k.CreatedAt) : baseQuery.OrderBy(k => k.CreatedAt),
            "updated" => isDescending ? baseQuery.OrderByDescending(k => k.UpdatedAt) : baseQuery.OrderBy(k => k.UpdatedAt),
            _ => isDescending ? baseQuery.OrderByDescending(k => k.Name) : baseQuery.OrderBy(k => k.Name)
        };

        // Counted before Skip/Take so TotalCount covers every filtered kit, not just this page.
        var totalCount = await baseQuery.CountAsync(cancellationToken);

        // PageNumber is 1-based, e.g. page 3 with size 20 skips 40 rows; there are no bounds
        // checks, so zero or negative values give a negative skip.
        var skip = (query.PageNumber - 1) * query.PageSize;
        var kits = await baseQuery
            .Skip(skip)
            .Take(query.PageSize)
            .Include(k => k.Items)
            .ThenInclude(i => i.RollingStock)
            .ToListAsync(cancellationToken);

        var items = kits.Select(k => new KitSummaryDto
        {
            Id = k.Id,
            OrganizationId = k.OrganizationId,
            Name = k.Name,
            Description = k.Description,
            Category = k.Category,
            Tags = k.Tags.ToList(),
            ItemCount = k.Items.Count,
            InstalledCount = k.Items.Count(i => i.IsInstalled),
            IsActive = k.DeletedAt == null,
            CreatedAt = k.CreatedAt,
            UpdatedAt = k.UpdatedAt
        }).ToList();

        // Rounds up so a partial last page counts, e.g. 41 kits at 20 per page gives 3 pages; a
        // PageSize of zero makes this division meaningless.
        var totalPages = (int)Math.Ceiling((double)totalCount / query.PageSize);

        return new PagedResultDto<KitSummaryDto>
        {
            Items = items,
            TotalCount = totalCount,
            PageNumber = query.PageNumber,
            PageSize = query.PageSize,
            TotalPages = totalPages
        };
    }
}
