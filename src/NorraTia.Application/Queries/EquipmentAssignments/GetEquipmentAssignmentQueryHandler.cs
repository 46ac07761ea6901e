/*
 * Looks up one equipment assignment for the current organization and returns it inside a result
 * object with a success flag instead of throwing. The current tenant id scopes the database query,
 * so a record of another organization, or one marked deleted through DeletedAt, reads as not
 * found. The row is projected into a DTO inside the query, taking rolling stock and industry
 * fields through navigation properties. Any exception is logged and turned into a generic failure
 * message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.EquipmentAssignments;

/// <summary>
/// Handler for getting a single equipment assignment
/// </summary>
public class GetEquipmentAssignmentQueryHandler : IQueryHandler<GetEquipmentAssignmentQuery, GetEquipmentAssignmentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetEquipmentAssignmentQueryHandler> _logger;

    public GetEquipmentAssignmentQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetEquipmentAssignmentQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Yields one of four outcomes (no tenant, not found, found, or error); callers tell them apart
    /// by Success and ErrorMessage, and Assignment is set only on success.
    /// </summary>
    public async Task<GetEquipmentAssignmentResult> HandleAsync(GetEquipmentAssignmentQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Returns before any database access when no tenant is set, since the lookup must be
            // filtered by organization.
            if (!tenantId.HasValue)
            {
                return new GetEquipmentAssignmentResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Matching id, organization and DeletedAt in one Where makes an id from another
            // organization look the same as a missing one; a null CurrentIndustry gives a null
            // industry name instead of an error.
            var assignment = await _context.LayoutEquipmentAssignments
                .Where(a => a.Id == query.AssignmentId &&
                           a.OrganizationId == tenantId.Value &&
                           a.DeletedAt == null)
                .Select(a => new LayoutEquipmentAssignmentDto
                {
                    Id = a.Id,
                    LayoutId = a.LayoutId,
                    RollingStockId = a.RollingStockId,
                    RollingStockRoadNumber = a.RollingStock.RoadNumber,
                    RollingStockReportingMark = a.RollingStock.ReportingMark,
                    RollingStockType = a.RollingStock.Type.ToString(),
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
                .FirstOrDefaultAsync(cancellationToken);

            // Null here covers a missing record, a deleted one, or one belonging to another
            // organization.
            if (assignment == null)
            {
                return new GetEquipmentAssignmentResult
                {
                    Success = false,
                    ErrorMessage = "Equipment assignment not found"
                };
            }

            return new GetEquipmentAssignmentResult
            {
                Success = true,
                Assignment = assignment
            };
        }
        catch (Exception ex)
        {
            // Logs the requested id with the exception, while the caller only gets a fixed
            // message.
            _logger.LogError(ex, "Error getting equipment assignment {AssignmentId}", query.AssignmentId);
            return new GetEquipmentAssignmentResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving the equipment assignment"
            };
        }
    }
}
