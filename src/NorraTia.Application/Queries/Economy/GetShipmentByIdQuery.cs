/*
 * Returns one shipment ledger with its ordered legs, but only to a tenant listed among its
 * participating organizations. The ledger is loaded by id and soft-deleted rows are excluded. The
 * participant list is then read from its JSON column and checked against the caller's tenant. Only
 * after that check passes are the legs loaded and handed to ShipmentProjections for mapping.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// A shipment's through-route and which seats participated in it.
/// Caller-scoped: a tenant that did not participate gets "not found".
/// </summary>
public record GetShipmentByIdQuery : IQuery<Result<ShipmentLedgerDto>>
{
    public Guid Id { get; init; }
    public Guid? TenantId { get; init; }
}

public class GetShipmentByIdQueryHandler : IQueryHandler<GetShipmentByIdQuery, Result<ShipmentLedgerDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetShipmentByIdQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<ShipmentLedgerDto>> HandleAsync(GetShipmentByIdQuery query, CancellationToken cancellationToken = default)
    {
        var ledger = await _context.ShipmentLedger
            .Where(s => s.Id == query.Id && s.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);
        if (ledger is null)
            return Result<ShipmentLedgerDto>.Failure("Shipment not found");

        // If the JSON is a literal null, the result is an empty list, so every non-null tenant
        // then fails the participation check.
        var participatingOrgs = JsonSerializer.Deserialize<List<Guid>>(ledger.ParticipatingOrganizationsJson) ?? new List<Guid>();
        // A TenantId on the query overrides the ambient tenant. When both are null, the
        // participation check below is skipped.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;
        // Gives the same message as a missing row, so a non-participant cannot tell the shipment
        // exists. For example, with participants [A, B] and tenant C, the result is "not found".
        if (tenantId is not null && !participatingOrgs.Contains(tenantId.Value))
            return Result<ShipmentLedgerDto>.Failure("Shipment not found");

        var participatingLayouts = JsonSerializer.Deserialize<List<Guid>>(ledger.ParticipatingLayoutsJson) ?? new List<Guid>();

        // Ordering by LegOrder keeps the legs in through-route sequence for the mapped result.
        var legs = await _context.ShipmentLegs
            .Where(l => l.ShipmentLedgerId == ledger.Id)
            .OrderBy(l => l.LegOrder)
            .ToListAsync(cancellationToken);

        return Result<ShipmentLedgerDto>.Success(ShipmentProjections.MapLedger(
            ledger,
            participatingOrgs,
            participatingLayouts,
            legs.Select(ShipmentProjections.MapLeg).ToList()));
    }
}
