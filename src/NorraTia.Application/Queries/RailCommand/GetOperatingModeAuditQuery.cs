/*
 * Returns one train's operating-mode transitions as a page, newest first. The handler clamps the
 * requested paging, counts the train's non-deleted transitions and then loads the requested page.
 * It maps those rows to DTOs and reports the total count and page count alongside them.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Paged history of operating-mode transitions for a single train,
/// newest first.
/// </summary>
public sealed class GetOperatingModeAuditQuery : IQuery<PagedResultDto<OperatingModeTransitionDto>>
{
    public Guid TrainId { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 25;
}

/// <summary>
/// Read side of the operating-mode audit trail.
/// </summary>
public sealed class GetOperatingModeAuditQueryHandler
    : IQueryHandler<GetOperatingModeAuditQuery, PagedResultDto<OperatingModeTransitionDto>>
{
    /// <summary>
    /// Upper limit on page size; a request for 500 rows is cut to 200.
    /// </summary>
    private const int MaxPageSize = 200;

    private readonly IApplicationDbContext _context;

    public GetOperatingModeAuditQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<PagedResultDto<OperatingModeTransitionDto>> HandleAsync(
        GetOperatingModeAuditQuery query,
        CancellationToken cancellationToken = default)
    {
        // Example: PageNumber 0 becomes 1, and PageSize -5 becomes the default 25, not the cap.
        var pageNumber = query.PageNumber < 1 ? 1 : query.PageNumber;
        var pageSize = query.PageSize < 1 ? 25 : Math.Min(query.PageSize, MaxPageSize);

        // The count and the page are built from this same filter, so soft-deleted rows are left
        // out of both.
        var baseQuery = _context.OperatingModeTransitions
            .Where(t => t.TrainId == query.TrainId && t.DeletedAt == null);

        var totalCount = await baseQuery.CountAsync(cancellationToken);

        // CreatedAt breaks ties between transitions with equal OccurredAt, which keeps the page
        // order consistent. On page 3 with size 25, Skip passes over 50 rows.
        var entities = await baseQuery
            .OrderByDescending(t => t.OccurredAt)
            .ThenByDescending(t => t.CreatedAt)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        // The mapping runs on rows already loaded, so From never has to translate to SQL.
        var items = entities.Select(OperatingModeTransitionDto.From).ToList();

        // TotalPages rounds up: 51 rows at size 25 give 3 pages, and 0 rows give 0. A page number
        // past the end returns empty Items and echoes that page number back.
        return new PagedResultDto<OperatingModeTransitionDto>
        {
            Items = items,
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize),
        };
    }
}
