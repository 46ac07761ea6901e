/*
 * Loads one waybill by Id for the current tenant and wraps it in a result object that reports
 * success or an error message instead of throwing. The handler first reads the tenant from
 * ITenantService. It then runs a single projected query over Waybills, limited to that
 * organization and to rows without a DeletedAt, so no entity is tracked or fully loaded. A missing
 * tenant, no matching row and any exception all become a failed result with a fixed message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Waybills;

/// <summary>
/// Carries only the waybill Id. The organization is never taken from the caller; it comes from the
/// tenant service when the query is handled.
/// </summary>
public class GetWaybillQuery : IQuery<GetWaybillResult>
{
    public Guid WaybillId { get; set; }
}

public class GetWaybillResult
{
    /// <summary>
    /// When Success is true, Waybill holds the match. When it is false, ErrorMessage is set and
    /// Waybill is left null.
    /// </summary>
    public bool Success { get; set; }
    public WaybillDto? Waybill { get; set; }
    public string? ErrorMessage { get; set; }
}

public class GetWaybillQueryHandler : IQueryHandler<GetWaybillQuery, GetWaybillResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetWaybillQueryHandler> _logger;

    public GetWaybillQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetWaybillQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetWaybillResult> HandleAsync(GetWaybillQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant, the database is never queried, and the tenantId.Value used in the
            // predicate below is never reached on a null value.
            if (!tenantId.HasValue)
            {
                return new GetWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Id, organization and DeletedAt are matched together. A waybill that exists but
            // belongs to another organization, or is soft-deleted, gives the same "Waybill not
            // found" result as an Id that does not exist. The Select is translated to SQL, so the
            // industry names and the assigned car's reporting mark and road number come from joins
            // in the same round trip.
            var waybill = await _context.Waybills
                .Where(w => w.Id == query.WaybillId &&
                           w.OrganizationId == tenantId.Value &&
                           w.DeletedAt == null)
                .Select(w => new WaybillDto
                {
                    Id = w.Id,
                    LayoutId = w.LayoutId,
                    WaybillNumber = w.WaybillNumber,
                    OriginIndustryId = w.OriginIndustryId,
                    OriginIndustryName = w.OriginIndustry.Name,
                    DestinationIndustryId = w.DestinationIndustryId,
                    DestinationIndustryName = w.DestinationIndustry.Name,
                    AssignedRollingStockId = w.AssignedRollingStockId,
                    AssignedCarReportingMark = w.AssignedRollingStock != null ? w.AssignedRollingStock.ReportingMark : null,
                    AssignedCarRoadNumber = w.AssignedRollingStock != null ? w.AssignedRollingStock.RoadNumber : null,
                    Commodity = w.Commodity,
                    CommodityCode = w.CommodityCode,
                    WeightTons = w.WeightTons,
                    CarRequirements = w.CarRequirements,
                    Priority = w.Priority,
                    RoutingInstructions = w.RoutingInstructions,
                    SpecialHandling = w.SpecialHandling,
                    IsHazmat = w.IsHazmat,
                    HazmatClass = w.HazmatClass,
                    Status = w.Status,
                    CreatedForSessionId = w.CreatedForSessionId,
                    CompletedAt = w.CompletedAt,
                    Notes = w.Notes,
                    TripCount = w.TripCount,
                    CurrentTrip = w.CurrentTrip,
                    CreatedAt = w.CreatedAt,
                    UpdatedAt = w.UpdatedAt
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (waybill == null)
            {
                return new GetWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Waybill not found"
                };
            }

            return new GetWaybillResult
            {
                Success = true,
                Waybill = waybill
            };
        }
        catch (Exception ex)
        {
            // Every exception is logged with the requested Id and reduced to a generic message,
            // including an OperationCanceledException raised by the token. Callers only ever see
            // Success false, never a thrown error.
            _logger.LogError(ex, "Error getting waybill {WaybillId}", query.WaybillId);
            return new GetWaybillResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving the waybill"
            };
        }
    }
}
