using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

// Every shipment ledger participating in one layout. Ledgers on both sides
// (shipper + consignee) share the same layout id here. An explicit TenantId
// wins, falling back to the current tenant.
public record GetShipmentsForLayoutQuery : IQuery<Result<IReadOnlyList<ShipmentLedgerDto>>>
{
    public Guid LayoutId { get; init; }
    // false hides terminal statuses; true includes them.
    public bool IncludeTerminal { get; init; }
    public ShipmentStatus? StatusFilter { get; init; }
    // Restricts to ledgers whose ParticipatingOrganizationsJson contains
    // this org; null falls back to the current tenant.
    public Guid? TenantId { get; init; }
}

public class GetShipmentsForLayoutQueryHandler
    : IQueryHandler<GetShipmentsForLayoutQuery, Result<IReadOnlyList<ShipmentLedgerDto>>>
{
    // Terminal statuses hidden unless IncludeTerminal is set.
    private static readonly ShipmentStatus[] TerminalStatuses =
    {
        ShipmentStatus.Delivered,
        ShipmentStatus.Cancelled,
        ShipmentStatus.Denied,
        ShipmentStatus.OutOfNetwork,
        ShipmentStatus.Outbound,
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetShipmentsForLayoutQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<ShipmentLedgerDto>>> HandleAsync(
        GetShipmentsForLayoutQuery query,
        CancellationToken cancellationToken = default)
    {
        // ParticipatingLayoutsJson / ParticipatingOrganizationsJson are JSON
        // columns, not queryable navigations, so the "participates in this
        // layout/org" probe is a deserialize-and-contains step once candidate
        // rows are fetched. The status filter is composed server-side; the
        // layout/tenant filter runs against the fetched candidate set in C#.
        var ledgersQuery = _context.ShipmentLedger.AsQueryable();

        if (query.StatusFilter.HasValue)
        {
            ledgersQuery = ledgersQuery.Where(s => s.Status == query.StatusFilter.Value);
        }
        else if (!query.IncludeTerminal)
        {
            ledgersQuery = ledgersQuery.Where(s => !TerminalStatuses.Contains(s.Status));
        }

        var ledgers = await ledgersQuery.ToListAsync(cancellationToken);

        var matching = ledgers
            .Where(s => ParticipatesInLayout(s.ParticipatingLayoutsJson, query.LayoutId)
                        && TenantParticipates(s.ParticipatingOrganizationsJson, query.TenantId ?? _tenantService.CurrentTenantId))
            .ToList();

        if (matching.Count == 0)
            return Result<IReadOnlyList<ShipmentLedgerDto>>.Success(Array.Empty<ShipmentLedgerDto>());

        var ledgerIds = matching.Select(s => s.Id).ToList();

        var allLegs = await _context.ShipmentLegs
            .Where(l => ledgerIds.Contains(l.ShipmentLedgerId))
            .ToListAsync(cancellationToken);
        var legsByLedger = allLegs
            .GroupBy(l => l.ShipmentLedgerId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<ShipmentLegDto>)g.Select(ShipmentProjections.MapLeg).ToList());

        var results = matching.Select(s =>
        {
            var participatingOrgs = JsonSerializer.Deserialize<List<Guid>>(s.ParticipatingOrganizationsJson) ?? new List<Guid>();
            var participatingLayouts = JsonSerializer.Deserialize<List<Guid>>(s.ParticipatingLayoutsJson) ?? new List<Guid>();
            var legs = legsByLedger.TryGetValue(s.Id, out var l) ? l : Array.Empty<ShipmentLegDto>();
            return ShipmentProjections.MapLedger(s, participatingOrgs, participatingLayouts, legs);
        }).ToList();

        return Result<IReadOnlyList<ShipmentLedgerDto>>.Success(results);
    }

    private static bool ParticipatesInLayout(string participatingLayoutsJson, Guid layoutId)
    {
        if (string.IsNullOrWhiteSpace(participatingLayoutsJson))
            return false;
        var layouts = JsonSerializer.Deserialize<List<Guid>>(participatingLayoutsJson);
        return layouts != null && layouts.Contains(layoutId);
    }

    private static bool TenantParticipates(string participatingOrganizationsJson, Guid? tenantId)
    {
        if (!tenantId.HasValue)
            return true;
        if (string.IsNullOrWhiteSpace(participatingOrganizationsJson))
            return false;
        var orgs = JsonSerializer.Deserialize<List<Guid>>(participatingOrganizationsJson);
        return orgs != null && orgs.Contains(tenantId.Value);
    }
}
