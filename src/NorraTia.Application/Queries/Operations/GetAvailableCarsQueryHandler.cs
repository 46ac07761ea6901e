/*
 * Returns the cars of one layout that are free to be added to a train. A car qualifies when it
 * belongs to the current tenant, is not soft-deleted, has neither status code 99 nor 6, and has no
 * train symbol assigned. Location, car type and search text can narrow the list further. The car
 * query is built up step by step and run once. A second query then loads the destination
 * industries of the cars' current waybills, so each row can show a destination name. A missing
 * tenant or any exception produces a failed result with a message instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Handler for GetAvailableCarsQuery.
/// </summary>
public class GetAvailableCarsQueryHandler : IQueryHandler<GetAvailableCarsQuery, GetAvailableCarsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetAvailableCarsQueryHandler> _logger;

    public GetAvailableCarsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetAvailableCarsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetAvailableCarsResult> HandleAsync(GetAvailableCarsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // The organization filter below uses this value, not anything on the query. When no
            // tenant is set, the method returns before touching the database.
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetAvailableCarsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The waybill and location are included in the same query so the mapping below finds
            // them populated. Status is cast to int, so the two excluded codes are compared by
            // number.
            var carsQuery = _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Include(c => c.CurrentLocation)
                .Where(c => c.LayoutId == query.LayoutId
                    && c.OrganizationId == tenantId.Value
                    && c.DeletedAt == null
                    && (int)c.Status != 99
                    && (int)c.Status != 6
                    && string.IsNullOrEmpty(c.AssignedTrainSymbol));

            // Apply filters
            if (query.LocationId.HasValue)
            {
                carsQuery = carsQuery.Where(c => c.CurrentLocationId == query.LocationId.Value);
            }

            // Only the filter text is upper-cased; the stored AarCarType is compared as it is, by
            // exact equality.
            if (!string.IsNullOrWhiteSpace(query.CarTypeFilter))
            {
                var carType = query.CarTypeFilter.ToUpperInvariant();
                carsQuery = carsQuery.Where(c => c.AarCarType == carType);
            }

            if (!string.IsNullOrWhiteSpace(query.SearchText))
            {
                // A car matches when either its reporting marks or its type description contains
                // the upper-cased text.
                var search = query.SearchText.ToUpperInvariant();
                carsQuery = carsQuery.Where(c => c.ReportingMarks.Contains(search)
                    || c.CarTypeDescription.Contains(search));
            }

            // Ordering by reporting marks fixes the output order. There is no paging, so
            // TotalCount below is the full filtered count.
            var cars = await carsQuery
                .OrderBy(c => c.ReportingMarks)
                .ToListAsync(cancellationToken);

            // Get industry names for destinations
            var destinationIds = cars
                .Where(c => c.CurrentWaybill != null)
                .Select(c => c.CurrentWaybill!.DestinationIndustryId)
                .Distinct()
                .ToList();

            // When no car has a waybill, destinationIds is empty and this returns no industries. A
            // waybill whose destination industry is soft-deleted or absent ends up with an empty
            // Destination.
            var industries = await _context.LayoutIndustries
                .Where(i => destinationIds.Contains(i.Id) && i.DeletedAt == null)
                .ToDictionaryAsync(i => i.Id, i => i, cancellationToken);

            return new GetAvailableCarsResult
            {
                Success = true,
                TotalCount = cars.Count,
                Cars = cars.Select(c =>
                {
                    var waybill = c.CurrentWaybill;
                    // The destination stays an empty string unless the lookup below succeeds.
                    var destination = "";

                    if (waybill != null && industries.TryGetValue(waybill.DestinationIndustryId, out var ind))
                    {
                        destination = ind.Name;
                    }

                    // Gaps are filled with fixed defaults. A car with no waybill, no linked
                    // location and a null location description shows "Unknown", commodity "Empty"
                    // and IsLoaded false. IsLoaded is true only when both the waybill and its
                    // current step exist and the step is loaded. Null length and weight become 50
                    // and 60000.
                    return new AvailableCarDto
                    {
                        CarCardId = c.Id,
                        ReportingMarks = c.ReportingMarks,
                        AarCarType = c.AarCarType,
                        CarTypeDescription = c.CarTypeDescription,
                        CurrentLocation = c.CurrentLocation?.Name ?? c.CurrentLocationDescription ?? "Unknown",
                        Destination = destination,
                        Commodity = waybill?.Commodity ?? "Empty",
                        IsLoaded = waybill?.CurrentStep?.IsLoaded == true,
                        IsHazmat = waybill?.IsHazmat == true,
                        LengthFeet = c.LengthFeet ?? 50,
                        WeightLbs = c.LightWeightLbs ?? 60000
                    };
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            // The exception goes only to the log, tagged with the layout id; the caller gets a
            // generic message.
            _logger.LogError(ex, "Error querying available cars for layout {LayoutId}", query.LayoutId);
            return new GetAvailableCarsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving available cars"
            };
        }
    }
}
