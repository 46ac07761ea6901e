using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// L1a projection query — inbound interchange arrivals at a given
/// destination layout. These shipments do NOT enter that layout's booted
/// session. They are projected as read-models indexed by destination,
/// rather than added as model-stack entries.
///
/// "Inbound at this layout" = in-transit L1a shipments whose
/// SHIPMENT_BRIDGED event's JSON payload names this layout as
/// ToLayoutId. The BridgedTo event itself is written by the producer
/// bridge. Until that producer writes such events, this projection returns
/// an empty but correct result (no events, no rows).
///
/// Tenant discipline (L1 invariant): an explicit TenantId param wins,
/// falling back to the tenant resolver. The scope applies at ledger level:
/// this query reads ONLY the ledgers TenantId participates in, never every
/// ledger. No OutboundPulse here (read-only L1a projection layer).
///
/// Reads go through the shared interfaces, never the NorthAmerica
/// extension — this must work for any-jurisdiction tenants.
/// </summary>
public record GetInboundShipmentsForLayoutQuery(
    Guid LayoutId, Guid? TenantId = null) : IQuery<Result<IReadOnlyList<ShipmentLedgerDto>>>;

public class GetInboundShipmentsForLayoutQueryHandler
    : IQueryHandler<GetInboundShipmentsForLayoutQuery, Result<IReadOnlyList<ShipmentLedgerDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetInboundShipmentsForLayoutQueryHandler(
        IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    // Matches the `{"ToLayoutId": ...}` shape the producer bridge writes to
    // ShipmentEvent.Payload on a SHIPMENT_BRIDGED event.
    private sealed record BridgedDestination(Guid ToLayoutId);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>True when a SHIPMENT_BRIDGED event's JSON payload names
    /// LayoutId as its ToLayoutId. A malformed or un-parseable payload is
    /// skipped, never thrown.</summary>
    private static bool BridgedToLayout(string payload, Guid layoutId)
    {
        try
        {
            var b = JsonSerializer.Deserialize<BridgedDestination>(payload, JsonOpts);
            return b != null && b.ToLayoutId == layoutId;
        }
        catch (JsonException)
        {
            return false; // not a bridged-destination payload
        }
    }

    /// <summary>True when a ledger's ParticipatingLayoutsJson list contains
    /// LayoutId — the structural (not JSON-substring-grep) way to ask
    /// "does this ledger touch this layout at all".</summary>
    private static bool ParticipatesInLayout(string participatingLayoutsJson, Guid layoutId)
    {
        if (string.IsNullOrWhiteSpace(participatingLayoutsJson)) return false;
        var ids = JsonSerializer.Deserialize<List<Guid>>(participatingLayoutsJson);
        return ids != null && ids.Contains(layoutId);
    }

    private static bool TenantParticipates(string participatingOrganizationsJson, Guid? tenantId)
    {
        if (tenantId == null) return false;
        if (string.IsNullOrWhiteSpace(participatingOrganizationsJson)) return false;
        var ids = JsonSerializer.Deserialize<List<Guid>>(participatingOrganizationsJson);
        return ids != null && ids.Contains(tenantId.Value);
    }

    public async Task<Result<IReadOnlyList<ShipmentLedgerDto>>> HandleAsync(
        GetInboundShipmentsForLayoutQuery query, CancellationToken cancellationToken = default)
    {
        if (query.LayoutId == Guid.Empty)
            return Result<IReadOnlyList<ShipmentLedgerDto>>.Failure("LayoutId is required");

        // 1. Pull in-transit ledgers — the "freight is actually arriving in
        //    transit" set — newest first.
        var nonTerminal = await _context.ShipmentLedger
            .Where(s => s.DeletedAt == null && s.Status == Domain.Entities.ShipmentStatus.InTransit)
            .OrderByDescending(s => s.OriginatedAt)
            .ToListAsync(cancellationToken);

        // 2. Ledger-level tenant scope (invariant #3): explicit param wins,
        //    falling back to the resolver. Keep only ledgers this tenant
        //    participates in, AND that name the requested layout among their
        //    participating layouts.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;
        var participating = nonTerminal.Where(s =>
            ParticipatesInLayout(s.ParticipatingLayoutsJson, query.LayoutId)
            && TenantParticipates(s.ParticipatingOrganizationsJson, tenantId)).ToList();

        if (participating.Count == 0)
            return Result<IReadOnlyList<ShipmentLedgerDto>>.Success(Array.Empty<ShipmentLedgerDto>());

        var ids = participating.Select(s => s.Id).ToList();

        // 3. The event-join half: the SHIPMENT_BRIDGED events of the
        //    candidate ledgers whose payload names THIS layout. Until the
        //    producer writes such events, this set (and therefore the
        //    result) is empty, which is correct. Use the generic Set<T>()
        //    path rather than a named DbSet.
        var bridgedEvents = await _context.Set<Domain.Entities.ShipmentEvent>()
            .Where(e => ids.Contains(e.ShipmentId)
                && e.EventType == Domain.Entities.ShipmentEventType.BridgedShipmentEvent
                && e.Payload != null)
            .ToListAsync(cancellationToken);

        var inboundLedgerIds = bridgedEvents
            .Where(e => BridgedToLayout(e.Payload!, query.LayoutId))
            .Select(e => e.ShipmentId)
            .ToHashSet();

        var ledgers = participating.Where(s => inboundLedgerIds.Contains(s.Id)).ToList();

        if (ledgers.Count == 0)
            return Result<IReadOnlyList<ShipmentLedgerDto>>.Success(Array.Empty<ShipmentLedgerDto>());

        // 4. Their physical legs, in leg order.
        var ledgerIds = ledgers.Select(s => s.Id).ToList();
        var allLegs = await _context.ShipmentLegs
            .Where(l => ledgerIds.Contains(l.ShipmentLedgerId))
            .OrderBy(l => l.LegOrder)
            .ToListAsync(cancellationToken);
        var legsByLedger = allLegs.GroupBy(l => l.ShipmentLedgerId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ShipmentLegDto>)g.Select(ShipmentProjections.MapLeg).ToList());

        var dtos = ledgers.Select(s =>
        {
            var orgIds = JsonSerializer.Deserialize<List<Guid>>(s.ParticipatingOrganizationsJson)
                ?? new List<Guid>();
            var participatingLayouts = JsonSerializer.Deserialize<List<Guid>>(s.ParticipatingLayoutsJson)
                ?? new List<Guid>();
            var legs = legsByLedger.TryGetValue(s.Id, out var l) ? l : Array.Empty<ShipmentLegDto>();
            return ShipmentProjections.MapLedger(s, orgIds, participatingLayouts, legs);
        }).ToList();

        return Result<IReadOnlyList<ShipmentLedgerDto>>.Success(dtos);
    }
}
