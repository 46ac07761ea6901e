/*
 * Returns the bad orders of one rolling stock item within one organization as list rows, newest
 * first. The query type only carries the two IDs. The handler turns them into a single database
 * query over the context's BadOrders set, projects each row into a BadOrderListDto and
 * materializes the list.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BadOrders;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.BadOrders;

/// <summary>
/// Query to get all bad orders for a specific rolling stock item.
/// </summary>
public class GetBadOrdersByRollingStockQuery : IQuery<List<BadOrderListDto>>
{
    /// <summary>
    /// The organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The rolling stock ID to query bad orders for.
    /// </summary>
    public Guid RollingStockId { get; set; }
}

/// <summary>
/// Handler for GetBadOrdersByRollingStockQuery.
/// </summary>
public class GetBadOrdersByRollingStockQueryHandler : IQueryHandler<GetBadOrdersByRollingStockQuery, List<BadOrderListDto>>
{
    private readonly IApplicationDbContext _context;

    public GetBadOrdersByRollingStockQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<BadOrderListDto>> HandleAsync(
        GetBadOrdersByRollingStockQuery query,
        CancellationToken cancellationToken = default)
    {
        // Both IDs must match, so a rolling stock ID from another organization yields an empty
        // list, and rows with DeletedAt set are skipped. RollingStockDisplay joins the mark and
        // number and then trims, so mark "ABC" with an empty number gives "ABC". A missing
        // RollingStock gives "Unknown". Status, severity and category are sent as their enum
        // names.
        return await _context.BadOrders
            .Where(b => b.OrganizationId == query.OrganizationId && b.RollingStockId == query.RollingStockId && b.DeletedAt == null)
            .OrderByDescending(b => b.CreatedAt)
            .Select(b => new BadOrderListDto
            {
                Id = b.Id,
                RollingStockId = b.RollingStockId,
                TagNumber = b.TagNumber,
                RollingStockDisplay = b.RollingStock != null ? $"{b.RollingStock.ReportingMark} {b.RollingStock.RoadNumber}".Trim() : "Unknown",
                Status = b.Status.ToString(),
                Severity = b.Severity.ToString(),
                DefectCategory = b.DefectCategory.ToString(),
                DefectDescription = b.DefectDescription,
                RepairPriority = b.RepairPriority,
                CreatedAt = b.CreatedAt,
                RepairCompletedAt = b.RepairCompletedAt,
                RIPTrackAssignment = b.RIPTrackAssignment
            })
            .ToListAsync(cancellationToken);
    }
}
