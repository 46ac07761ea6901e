using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BadOrders;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.BadOrders;

/// <summary>
/// Query to get all bad orders for an organization.
/// </summary>
public class GetBadOrdersQuery : IQuery<List<BadOrderListDto>>
{
    /// <summary>
    /// The organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Filter by status (optional).
    /// </summary>
    public BadOrderStatus? Status { get; set; }

    /// <summary>
    /// Filter by severity (optional).
    /// </summary>
    public BadOrderSeverity? Severity { get; set; }

    /// <summary>
    /// Filter by defect category (optional).
    /// </summary>
    public BadOrderCategory? Category { get; set; }

    /// <summary>
    /// Maximum number of records to return (optional).
    /// </summary>
    public int? Limit { get; set; }

    /// <summary>
    /// Include only active bad orders (Open and InProgress).
    /// </summary>
    public bool ActiveOnly { get; set; } = true;
}

/// <summary>
/// Handler for GetBadOrdersQuery.
/// </summary>
public class GetBadOrdersQueryHandler : IQueryHandler<GetBadOrdersQuery, List<BadOrderListDto>>
{
    private readonly IApplicationDbContext _context;

    public GetBadOrdersQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<BadOrderListDto>> HandleAsync(
        GetBadOrdersQuery query,
        CancellationToken cancellationToken = default)
    {
        // Soft-deleted tags and those of other organizations are excluded before any optional
        // filter is added.
        var queryable = _context.BadOrders
            .Where(b => b.OrganizationId == query.OrganizationId && b.DeletedAt == null);

        // Apply filters
        if (query.Status.HasValue)
        {
            // An explicit Status takes precedence over ActiveOnly, so asking for a closed status
            // still returns rows even with ActiveOnly left true.
            queryable = queryable.Where(b => b.Status == query.Status.Value);
        }
        else if (query.ActiveOnly)
        {
            // With no Status given, the default ActiveOnly true keeps only Open and InProgress
            // tags; setting it false returns every status.
            queryable = queryable.Where(b =>
                b.Status == BadOrderStatus.Open ||
                b.Status == BadOrderStatus.InProgress);
        }

        if (query.Severity.HasValue)
        {
            queryable = queryable.Where(b => b.Severity == query.Severity.Value);
        }

        if (query.Category.HasValue)
        {
            queryable = queryable.Where(b => b.DefectCategory == query.Category.Value);
        }

        // Order by priority and creation date
        queryable = queryable
            .OrderBy(b => b.RepairPriority)
            .ThenByDescending(b => b.Severity)
            .ThenBy(b => b.CreatedAt);

        // Apply limit
        if (query.Limit.HasValue)
        {
            // The limit is applied after ordering, so it keeps the highest-priority tags rather
            // than an arbitrary subset.
            queryable = queryable.Take(query.Limit.Value);
        }

        return await queryable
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
