/*
 * Builds one train's switchlist for the current tenant in two read-only queries. The first loads
 * the non-locomotive consist cars in position order. The second loads open waybills assigned to
 * those cars. Each car is then mapped to a card, keeping that order.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand.Roles.Conductor;

/// <summary>
/// Conductor's switchlist for the train: each non-locomotive car in the consist,
/// ordered by position, classified as a pickup (no open waybill assigned to it)
/// or a set-out (an open waybill is assigned to it, delivering its commodity).
/// </summary>
public class GetConductorSwitchlistQueryHandler : IQueryHandler<GetConductorSwitchlistQuery, Result<IReadOnlyList<ConductorSwitchlistCardDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetConductorSwitchlistQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<ConductorSwitchlistCardDto>>> HandleAsync(GetConductorSwitchlistQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // A missing tenant yields a successful empty list, not an error.
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<ConductorSwitchlistCardDto>>.Success(Array.Empty<ConductorSwitchlistCardDto>());

        // The inner join drops consist rows whose rolling stock is missing or belongs to another
        // organization. Ordering by Position sets the card order and makes the first and last rows
        // the head and rear cars.
        var carRows = await (
            from c in _context.TrainConsists.AsNoTracking()
            join rs in _context.RollingStocks.AsNoTracking() on c.RollingStockId equals rs.Id
            where c.TrainId == query.TrainId && !c.IsLocomotive && rs.OrganizationId == organizationId
            orderby c.Position
            select new { Id = rs.Id, rs.ReportingMark, rs.RoadNumber, rs.AarType, c.Position })
            .ToListAsync(cancellationToken);

        // These ids feed the Contains filter in the waybill query.
        var carIds = carRows.Select(c => c.Id).ToList();
        if (carRows.Count == 0)
            return Result<IReadOnlyList<ConductorSwitchlistCardDto>>.Success(Array.Empty<ConductorSwitchlistCardDto>());

        // Only waybills of the current tenant count, as do consist rows, through their rolling
        // stock; a car with no open waybill here is shown as an empty pickup.
        var waybillRows = await _context.Waybills.AsNoTracking()
            .Where(w => w.OrganizationId == organizationId && w.DeletedAt == null &&
                        w.AssignedRollingStockId != null && carIds.Contains(w.AssignedRollingStockId.Value) &&
                        w.CompletedAt == null)
            .Select(w => new { w.AssignedRollingStockId, w.Commodity })
            .ToListAsync(cancellationToken);

        // Where one car has several open waybills, only the first row returned is kept. The query
        // has no ordering, so which commodity is shown is not fixed.
        var waybillByCar = waybillRows
            .Where(w => w.AssignedRollingStockId.HasValue)
            .GroupBy(w => w.AssignedRollingStockId!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        // Head and rear are matched by car id. In a one-car train both ids are equal, and the card
        // reads "head" because that check comes first.
        var firstCarId = carRows[0].Id;
        var lastCarId = carRows[^1].Id;

        var cards = carRows.Select(c =>
        {
            var hasWaybill = waybillByCar.TryGetValue(c.Id, out var wb);
            var moveKind = hasWaybill ? "SetOut" : "PickUp";
            // A set-out with a blank commodity still reads "Lift to train". Commodity "Grain"
            // gives "Deliver Grain".
            var destination = hasWaybill && !string.IsNullOrWhiteSpace(wb!.Commodity) ? $"Deliver {wb.Commodity}" : "Lift to train";
            return new ConductorSwitchlistCardDto
            {
                CardId = c.Id,
                MoveKind = moveKind,
                CarReportingMark = string.IsNullOrWhiteSpace(c.RoadNumber) ? c.ReportingMark : $"{c.ReportingMark} {c.RoadNumber}",
                CarType = c.AarType ?? "—",
                LoadState = hasWaybill ? "Loaded" : "Empty",
                Destination = destination,
                TrackPosition = c.Id == firstCarId ? "head" : c.Id == lastCarId ? "rear" : c.Position.ToString(),
                Note = null,
            };
        }).ToList();

        return Result<IReadOnlyList<ConductorSwitchlistCardDto>>.Success(cards);
    }
}
