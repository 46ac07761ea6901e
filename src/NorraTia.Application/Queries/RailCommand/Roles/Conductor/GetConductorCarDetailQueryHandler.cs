/*
 * Builds the conductor's detail card for one car in the current tenant. It first reads the car,
 * then an open waybill assigned to that car, and merges both into the DTO along with derived
 * display fields and inspection notes. It returns a failure when there is no tenant or the car is
 * not found in that tenant. A missing waybill is not a failure: its fields stay null.
 */
namespace NorraTia.Application.Queries.RailCommand.Roles.Conductor;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

/// <summary>
/// Returns the car-detail card for a specific car on a conductor's train. Hits
/// the database directly (no AI), combining the car record with the commodity
/// and special-handling details of its open waybill.
/// </summary>
public class GetConductorCarDetailQueryHandler(
    IApplicationDbContext context,
    ITenantService tenantService) : IQueryHandler<GetConductorCarDetailQuery, Result<ConductorCarDetailDto>>
{
    public async Task<Result<ConductorCarDetailDto>> HandleAsync(
        GetConductorCarDetailQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = tenantService.GetCurrentTenantId();
        // An empty Guid counts as having no tenant. Both queries filter by this id, so a car
        // belonging to another tenant is reported as "Car not found".
        if (organizationId == Guid.Empty)
            return Result<ConductorCarDetailDto>.Failure("No tenant context");

        var car = await context.Set<RollingStock>()
            .AsNoTracking()
            .Where(rs => rs.OrganizationId == organizationId && rs.Id == query.RollingStockId)
            .Select(rs => new
            {
                rs.Id,
                rs.ReportingMark,
                rs.RoadNumber,
                rs.AarType,
                rs.Length,
                rs.LightWeightTons,
                rs.LoadedWeightTons,
                rs.BrakeSystemType,
                rs.HasDcc,
                rs.DccAddress,
                rs.HasSound,
            })
            .FirstOrDefaultAsync(cancellationToken);

        // This check must come before the waybill lookup and the DTO mapping, because both read
        // `car` without a null guard.
        if (car is null)
            return Result<ConductorCarDetailDto>.Failure("Car not found");

        // The bill of lading for this car — an active waybill assigned to it.
        var waybill = await context.Waybills
            .AsNoTracking()
            .Where(w => w.OrganizationId == organizationId
                     && w.DeletedAt == null
                     && w.AssignedRollingStockId == query.RollingStockId
                     && w.CompletedAt == null)
            .Select(w => new
            {
                w.WaybillNumber,
                w.Commodity,
                w.SpecialHandling,
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Notes are ordered with the brake warning before the special handling note. The list is
        // empty when neither applies.
        var notes = new List<string>();
        if (string.IsNullOrWhiteSpace(car.BrakeSystemType))
            notes.Add("Brake system type unrecorded — inspect before departure.");
        // When there is no waybill, `waybill?.SpecialHandling` is null, so no note is added.
        if (!string.IsNullOrWhiteSpace(waybill?.SpecialHandling))
            notes.Add($"Special handling: {waybill.SpecialHandling}");

        // The road number is appended only when present, so "ABC" and "1234" become "ABC 1234".
        // Length is divided by 12 and rounded to one decimal, so 485 gives 40.4. The DCC address
        // appears only when HasDcc is true. Shipper, consignee, origin and destination are always
        // null.
        return Result<ConductorCarDetailDto>.Success(new ConductorCarDetailDto
        {
            CardId = car.Id,
            CarReportingMark = string.IsNullOrWhiteSpace(car.RoadNumber)
                ? car.ReportingMark
                : $"{car.ReportingMark} {car.RoadNumber}",
            CarType = car.AarType ?? "—",
            Shipper = null,
            Consignee = null,
            Commodity = waybill?.Commodity,
            BillOfLadingNumber = waybill?.WaybillNumber,
            Origin = null,
            Destination = null,
            LengthFeet = car.Length is null ? null : Math.Round(car.Length.Value / 12m, 1),
            EmptyTons = car.LightWeightTons,
            LoadTons = car.LoadedWeightTons,
            BrakeType = car.BrakeSystemType,
            AarMechanical = car.AarType,
            DccAddress = car.HasDcc ? car.DccAddress : null,
            HasSound = car.HasSound,
            InspectionNotes = notes,
        });
    }
}
