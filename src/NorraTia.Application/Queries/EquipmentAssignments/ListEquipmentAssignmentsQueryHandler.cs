/*
 * Lists the equipment assignments on one layout for the current organization, optionally narrowed
 * to a single status and ordered by rolling stock road number. ListEquipmentAssignmentsQuery
 * carries the layout and filter. The handler builds the database query in stages and projects each
 * row into a DTO. ListEquipmentAssignmentsResult reports success, an error message, or the list.
 * Rows marked deleted and rows of other organizations are left out, and failures are logged and
 * returned as a generic message instead of thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.EquipmentAssignments;

/// <summary>
/// Query to list equipment assignments
/// </summary>
public class ListEquipmentAssignmentsQuery : IQuery<ListEquipmentAssignmentsResult>
{
    public Guid LayoutId { get; set; }
    public bool IncludeRollingStockDetails { get; set; } = true;
    /// <summary>
    /// Null means no status filter; a value keeps only assignments in that status.
    /// </summary>
    public EquipmentAssignmentStatus? FilterByStatus { get; set; }
}

/// <summary>
/// Result of listing assignments
/// </summary>
public class ListEquipmentAssignmentsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty list, so a failed result still has non-null Assignments.
    /// </summary>
    public List<LayoutEquipmentAssignmentDto> Assignments { get; set; } = new();
}

/// <summary>
/// Handler for listing equipment assignments
/// </summary>
public class ListEquipmentAssignmentsQueryHandler : IQueryHandler<ListEquipmentAssignmentsQuery, ListEquipmentAssignmentsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListEquipmentAssignmentsQueryHandler> _logger;

    public ListEquipmentAssignmentsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListEquipmentAssignmentsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListEquipmentAssignmentsResult> HandleAsync(ListEquipmentAssignmentsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Returns before querying when no tenant is set, because the listing must be filtered
            // by organization.
            if (!tenantId.HasValue)
            {
                return new ListEquipmentAssignmentsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Kept as an IQueryable so that the optional status filter below joins the same SQL
            // query before it runs.
            var queryable = _context.LayoutEquipmentAssignments
                .Where(a => a.LayoutId == query.LayoutId &&
                           a.OrganizationId == tenantId.Value &&
                           a.DeletedAt == null);

            if (query.FilterByStatus.HasValue)
            {
                // When a status is given, this second Where is ANDed with the layout, organization
                // and DeletedAt conditions.
                queryable = queryable.Where(a => a.Status == query.FilterByStatus.Value);
            }

            // Sorting happens before Select, on the road number of the related rolling stock row.
            // A layout with no matching rows still gives Success true with an empty list.
            var assignments = await queryable
                .OrderBy(a => a.RollingStock.RoadNumber)
                .Select(a => new LayoutEquipmentAssignmentDto
                {
                    Id = a.Id,
                    LayoutId = a.LayoutId,
                    RollingStockId = a.RollingStockId,
                    RollingStockRoadNumber = a.RollingStock.RoadNumber,
                    RollingStockReportingMark = a.RollingStock.ReportingMark,
                    Status = a.Status,
                    CurrentBlockId = a.CurrentBlockId,
                    CurrentIndustryId = a.CurrentIndustryId,
                    CurrentIndustryName = a.CurrentIndustry != null ? a.CurrentIndustry.Name : null,
                    TrainSymbol = a.AssignedTrainSymbol,
                    PositionInTrain = a.PositionInTrain,
                    LastMovedAt = a.LastMovedAt,
                    ActiveWaybillId = a.ActiveWaybillId,
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.UpdatedAt
                })
                .ToListAsync(cancellationToken);

            return new ListEquipmentAssignmentsResult
            {
                Success = true,
                Assignments = assignments
            };
        }
        catch (Exception ex)
        {
            // The log records the layout id, while the caller sees only a fixed message.
            _logger.LogError(ex, "Error listing equipment assignments for layout {LayoutId}", query.LayoutId);
            return new ListEquipmentAssignmentsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing equipment assignments"
            };
        }
    }
}
