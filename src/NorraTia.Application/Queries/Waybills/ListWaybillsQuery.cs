/*
 * Returns one page of waybills on a layout for the current tenant, together with the total match
 * count and each waybill's live steps. The handler builds a single IQueryable. It starts with the
 * fixed layout, organization and soft-delete predicates, then adds the optional status and
 * priority filters. That query is counted first, then ordered, paged and projected into WaybillDto
 * objects with nested WaybillStepDto lists. A missing tenant or any exception produces a result
 * with Success false instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Waybills;

public class ListWaybillsQuery : IQuery<ListWaybillsResult>
{
    public Guid LayoutId { get; set; }
    public WaybillStatus? FilterByStatus { get; set; }
    public WaybillPriority? FilterByPriority { get; set; }
    /// <summary>
    /// Read only when FilterByStatus is null. In that case, false hides Complete and Cancelled
    /// waybills and true shows every status.
    /// </summary>
    public bool IncludeCompleted { get; set; }
    /// <summary>
    /// Page is 1-based. Page 1 skips nothing; Page 3 with PageSize 50 skips 100 rows and returns
    /// rows 101 to 150 of the ordered set.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class ListWaybillsResult
{
    public bool Success { get; set; }
    public List<WaybillDto> Waybills { get; set; } = new();
    /// <summary>
    /// Counts every waybill that passes the filters before paging, so it can be larger than
    /// Waybills.Count. For example, 120 matches with PageSize 50 gives TotalCount 120 and at most
    /// 50 items.
    /// </summary>
    public int TotalCount { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ListWaybillsQueryHandler : IQueryHandler<ListWaybillsQuery, ListWaybillsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListWaybillsQueryHandler> _logger;

    public ListWaybillsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListWaybillsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListWaybillsResult> HandleAsync(ListWaybillsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant, no query is built. Returning here also keeps tenantId.Value below
            // from being read on a null.
            if (!tenantId.HasValue)
            {
                return new ListWaybillsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Every later filter is appended to this query. The layout, organization and DeletedAt
            // conditions therefore apply to both the count and the returned page.
            var waybillsQuery = _context.Waybills
                .Where(w => w.LayoutId == query.LayoutId &&
                           w.OrganizationId == tenantId.Value &&
                           w.DeletedAt == null);

            // An explicit status takes precedence over IncludeCompleted. Asking for Complete
            // returns completed waybills even when IncludeCompleted is false, because the else
            // branch is skipped.
            if (query.FilterByStatus.HasValue)
            {
                waybillsQuery = waybillsQuery.Where(w => w.Status == query.FilterByStatus.Value);
            }
            else if (!query.IncludeCompleted)
            {
                // This is the default when no status is given: only waybills that are neither
                // Complete nor Cancelled are kept.
                waybillsQuery = waybillsQuery.Where(w =>
                    w.Status != WaybillStatus.Complete &&
                    w.Status != WaybillStatus.Cancelled);
            }

            if (query.FilterByPriority.HasValue)
            {
                waybillsQuery = waybillsQuery.Where(w => w.Priority == query.FilterByPriority.Value);
            }

            // The count runs before OrderBy, Skip and Take, so it covers every matching row rather
            // than just this page. It is a separate database round trip from the page query.
            var totalCount = await waybillsQuery.CountAsync(cancellationToken);

            // Ordering before Skip and Take fixes which rows land on each page. Priority sorts
            // ascending by the enum's underlying value, and ties go to the newest CreatedAt first.
            // Inside the projection, soft-deleted steps are dropped and the remaining steps are
            // sorted by StepNumber. The assigned car and step industries are null-checked, so a
            // missing navigation yields null names instead of failing.
            var waybills = await waybillsQuery
                .OrderBy(w => w.Priority)
                .ThenByDescending(w => w.CreatedAt)
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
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
                    UpdatedAt = w.UpdatedAt,
                    // Rail Command §3.5.2 — multi-move waybill support.
                    CarCardId = w.CarCardId,
                    CurrentStepNumber = w.CurrentStepNumber,
                    StepCount = w.StepCount,
                    Steps = w.Steps
                        .Where(s => s.DeletedAt == null)
                        .OrderBy(s => s.StepNumber)
                        .Select(s => new WaybillStepDto
                        {
                            Id = s.Id,
                            StepNumber = s.StepNumber,
                            OriginIndustryId = s.OriginIndustryId,
                            OriginIndustryName = s.OriginIndustry != null ? s.OriginIndustry.Name : null,
                            DestinationIndustryId = s.DestinationIndustryId,
                            DestinationIndustryName = s.DestinationIndustry != null ? s.DestinationIndustry.Name : null,
                            Commodity = s.Commodity,
                            IsLoaded = s.IsLoaded,
                            LoadedWeight = s.LoadedWeight,
                            RouteVia = s.RouteVia,
                            SpecialInstructions = s.SpecialInstructions
                        })
                        .ToList()
                })
                .ToListAsync(cancellationToken);

            return new ListWaybillsResult
            {
                Success = true,
                Waybills = waybills,
                TotalCount = totalCount
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, is logged with the layout
            // Id and returned as a failed result with a generic message.
            _logger.LogError(ex, "Error listing waybills for layout {LayoutId}", query.LayoutId);
            return new ListWaybillsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing waybills"
            };
        }
    }
}
