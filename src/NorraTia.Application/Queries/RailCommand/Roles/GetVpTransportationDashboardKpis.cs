using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Dashboard headline figures for one organization; LayoutId scopes the wire and order counts,
/// EraCode picks the duty thresholds.
/// </summary>
public record GetVpTransportationDashboardKpisQuery : IQuery<Result<VpTransportationKpisDto>>
{
    /// <summary>Tenant's current layout — used for the wire-offline heuristic
    /// (every wire link on this layout has Status=Isolated).</summary>
    public Guid LayoutId { get; init; }

    /// <summary>Railroad era code used to resolve incident thresholds.</summary>
    public string EraCode { get; init; } = string.Empty;
}

/// <summary>
/// Runs each figure as its own query against the same context and returns them together; the method
/// has no failure path, so every call ends in Success.
/// </summary>
public class GetVpTransportationDashboardKpisQueryHandler
    : IQueryHandler<GetVpTransportationDashboardKpisQuery, Result<VpTransportationKpisDto>>
{
    /// <summary>
    /// Locomotive and DPU count as locomotives; every other RollingStockType is treated as a
    /// railcar in the railcar counts.
    /// </summary>
    private static readonly RollingStockType[] LocomotiveTypes =
    [
        RollingStockType.Locomotive,
        RollingStockType.DPU,
    ];

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetVpTransportationDashboardKpisQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<VpTransportationKpisDto>> HandleAsync(
        GetVpTransportationDashboardKpisQuery query,
        CancellationToken cancellationToken = default)
    {
        // Organization scopes crews, routes and rolling stock, while threshold overrides resolve
        // by tenant id, so the two ids are read separately.
        var organizationId = _tenantService.GetCurrentTenantId();
        // One timestamp for every elapsed-minutes comparison, so a crew cannot land in both the
        // approaching and over-limit buckets from clock drift between checks.
        var now = DateTime.UtcNow;

        // An unparseable EraCode yields an empty map, and both limits then come from DefaultFor.
        var thresholds = await IncidentThresholdLookup.ResolveForEraAsync(
            _context, query.EraCode, _tenantService.CurrentTenantId, cancellationToken);
        // Cast to double to compare against TimeSpan.TotalMinutes. With the defaults, hard is 600
        // and soft is 720, so soft >= hard and the approaching count is always zero unless
        // thresholds rows set soft below hard.
        var hardMinutes = (double)IncidentThresholdLookup.Get(thresholds, IncidentThresholdKey.WorkLimitHardMinutes);
        var softMinutes = (double)IncidentThresholdLookup.Get(thresholds, IncidentThresholdKey.WorkLimitSoftMinutes);

        // Routes Right Now: assigned routes minus escalations — what the toolbar shows this minute.
        var activeRoutesCount = await _context.TrainRoutes.AsNoTracking()
            .Where(r => r.OrganizationId == organizationId
                     && r.Status == RouteStatus.Assigned
                     && r.DecisionStatus != CrewDecisionStatus.Escalated
                     && r.SettledAtUtc == null)
            .CountAsync(cancellationToken);

        // Use Materialize→LINQ-to-Objects for the elapsed-minutes computation so
        // we never rely on EF translating `DateTime.UtcNow - p.AssignedAtUtc`
        // — different providers (Postgres, SQLite test fixture) emit different
        // date-math SQL and TotalMinutes ends up null on one of them.
        var assignmentRows = await _context.CrewAssignments.AsNoTracking()
            .Where(a => a.OrganizationId == organizationId && a.ReleasedAtUtc == null)
            .Select(a => new { a.CrewMemberId, a.AssignedAtUtc })
            .ToListAsync(cancellationToken);

        // Pairs Approaching Limit: duty running past the soft threshold, not yet at hard.
        var approachingPairsCount = assignmentRows.Count(a =>
        {
            // An assignment started 650 minutes ago with soft 600 and hard 720 counts here; at 720
            // it moves to the over-limit set instead.
            var elapsed = (now - a.AssignedAtUtc).TotalMinutes;
            return elapsed >= softMinutes && elapsed < hardMinutes;
        });

        // Crews Over Limit: distinct on-duty crew past the hard threshold.
        var onDutyCrewIds = assignmentRows
            .Where(a => (now - a.AssignedAtUtc).TotalMinutes >= hardMinutes)
            .Select(a => a.CrewMemberId)
            .Distinct()
            .ToHashSet();
        // Counts distinct crew members, not assignments, so a crew with two open assignments past
        // the hard limit counts once.
        var crewsOverLimitCount = onDutyCrewIds.Count;

        // Wire Status: when any wire link on the active layout is Isolated,
        // CTC has lost contact with the field — render "Offline".
        var hasIsolatedWire = await _context.LayoutGraphEdges.AsNoTracking()
            .AnyAsync(e => e.LayoutId == query.LayoutId
                        && e.Kind == GraphEdgeKind.Wire
                        && e.OperationalStatus == OperationalStatus.Isolated,
                cancellationToken);
        // A single Isolated wire link is enough to report Offline; a layout with no wire links
        // reports Online.
        var wireStatus = hasIsolatedWire ? "Offline" : "Online";

        // Crews Available: active crews with no in-progress assignment.
        var availableCrewsCount = await _context.CrewMembers.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId
                     && c.DeletedAt == null
                     && !_context.CrewAssignments.AsNoTracking()
                         .Any(a => a.CrewMemberId == c.Id && a.ReleasedAtUtc == null))
            .CountAsync(cancellationToken);

        // Out of Order count uses WorkOrderStatus directly (not IsLocoActiveOrderEligible),
        // because the Subscribe form's "Out of Order" checkbox represents the terminal state.
        // The eligibility checker also rejects InSpection / AwaitingParts / Quarantined.
        var locosOutOfOrder = await _context.RollingStocks.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                     && LocomotiveTypes.Contains(s.Type)
                     && s.WorkOrderStatus == LocomotiveWorkOrderStatus.Malfunction)
            .CountAsync(cancellationToken);

        // Locos on active orders: only orders that consume capacity count — Approved,
        // Running, InEffect. Delivered/Cancelled don't pin a locomotive.
        var locosOnActiveOrders = await _context.Orders.AsNoTracking()
            .Where(o => o.LayoutId == query.LayoutId
                     && (o.Status == OrderStatus.Approved
                      || o.Status == OrderStatus.Running
                      || o.Status == OrderStatus.InEffect)
                     && o.SettledAtUtc == null
                     && o.LocomotiveId != null)
            .CountAsync(cancellationToken);

        // Counts every locomotive regardless of work-order status, tag-out or health.
        var totalLocos = await _context.RollingStocks.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && LocomotiveTypes.Contains(s.Type))
            .CountAsync(cancellationToken);

        // A locomotive counts only if at least one health row has all five systems Operational;
        // one with no health row is never counted.
        var locosAvailableForOrders = await _context.RollingStocks.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                     && LocomotiveTypes.Contains(s.Type)
                     && !s.IsTaggedOut
                     && s.WorkOrderStatus == LocomotiveWorkOrderStatus.InServiceReady
                     && _context.RollingStockHealth.AsNoTracking().Any(h =>
                         h.RollingStockId == s.Id
                         && h.DriveSystemStatus == HealthStatus.Operational
                         && h.BrakingSystemStatus == HealthStatus.Operational
                         && h.BodyStatus == HealthStatus.Operational
                         && h.ElectronicsStatus == HealthStatus.Operational
                         && h.FluidSystemsStatus == HealthStatus.Operational))
            .CountAsync(cancellationToken);

        // Locos Outbound: approved orders without a movement order number yet.
        var locosOutbound = await _context.Orders.AsNoTracking()
            .Where(o => o.LayoutId == query.LayoutId
                     && o.Status == OrderStatus.Approved
                     && o.MovementOrderNumber == null
                     && o.SettledAtUtc == null)
            .CountAsync(cancellationToken);

        // M/W-Exempt Locos Active: loco assigned to at least one active order
        // (rolling-stock eligibility is intentionally skipped per Subscribe layer rules).
        var mwExemptLocoIdsOnActiveOrders = await _context.Orders.AsNoTracking()
            .Where(o => o.LayoutId == query.LayoutId
                     && o.SettledAtUtc == null
                     && (o.Status == OrderStatus.Approved
                      || o.Status == OrderStatus.Running
                      || o.Status == OrderStatus.InEffect)
                     && o.LocomotiveId != null)
            .Select(o => o.LocomotiveId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);

        // The id list is loaded first and passed into a second query as a Contains filter, so its
        // length drives the size of that query's IN list. Orders are filtered by layout, not
        // organization.
        var mwExemptLocosActive = await _context.RollingStocks.AsNoTracking()
            .Where(s => mwExemptLocoIdsOnActiveOrders.Contains(s.Id) && s.MWExempt)
            .CountAsync(cancellationToken);

        // Railcar status: offline = RTP=No OR AIP=No OR Derail=Yes;
        // onHold = RTP=Maint OR AIP=Maint. Mirrors what the Railcar Status Update
        // form lets the operator flip — pure column read, no live computation.
        var railcars = await _context.RollingStocks.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && !LocomotiveTypes.Contains(s.Type))
            .Select(s => new { s.ReadyToPullStatus, s.AirInTrainStatus, s.IsDerailed })
            .ToListAsync(cancellationToken);

        // A railcar matching several offline conditions counts once. A car can count as both
        // offline and on hold, for example RTP No with AIP Maintenance, so the two totals can
        // overlap.
        var railcarsOffline = railcars.Count(s =>
            s.ReadyToPullStatus == ReadyToPullStatus.No
            || s.AirInTrainStatus == AirInTrainStatus.No
            || s.IsDerailed == IsDerailedStatus.Yes);

        var railcarsOnHold = railcars.Count(s =>
            s.ReadyToPullStatus == ReadyToPullStatus.Maintenance
            || s.AirInTrainStatus == AirInTrainStatus.Maintenance);

        // Bad-ordered locos: any rolling stock whose status is Malfunction (used by the
        // detailed drawer's "Locos Bad Ordered" count).
        var badOrderedLocoIds = await _context.RollingStocks.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                     && LocomotiveTypes.Contains(s.Type)
                     && s.WorkOrderStatus == LocomotiveWorkOrderStatus.Malfunction)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);
        // Uses the same filter as locosOutOfOrder, so the two figures are equal.
        var badOrderedLocos = badOrderedLocoIds.Count;

        // Crews Available (precise): crews with no in-progress assignment AND not at-or-past
        // the hard threshold (so "available" means "actually free to be assigned right now").
        var crewsAvailableFree = await _context.CrewMembers.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId
                     && c.DeletedAt == null
                     && !_context.CrewAssignments.AsNoTracking()
                         .Any(a => a.CrewMemberId == c.Id && a.ReleasedAtUtc == null))
            .Select(c => c.Id)
            .ToListAsync(cancellationToken);
        // Free crews have no open assignment, while onDutyCrewIds holds only crews that do have
        // one, so this exclusion removes nothing and the result equals availableCrewsCount.
        var crewsAvailableCount = crewsAvailableFree.Count(id => !onDutyCrewIds.Contains(id));

        // Trains in Motion: assigned routes that have started but aren't settled. Approximates
        // the "trains in transit" notion without requiring a dedicated lifecycle column.
        var trainsInMotion = await _context.TrainRoutes.AsNoTracking()
            .Where(r => r.OrganizationId == organizationId
                     && r.Status == RouteStatus.Assigned
                     && r.DispatchedAtUtc != null
                     && r.SettledAtUtc == null)
            .CountAsync(cancellationToken);

        var mwExemptLocos = await _context.RollingStocks.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                     && LocomotiveTypes.Contains(s.Type)
                     && s.MWExempt)
            .CountAsync(cancellationToken);

        // Capacity groups the locomotive and crew supply figures under their own nested object.
        var dto = new VpTransportationKpisDto(
            ActiveRoutesCount: activeRoutesCount,
            ApproachingPairsCount: approachingPairsCount,
            CrewsOverLimitCount: crewsOverLimitCount,
            WireStatus: wireStatus,
            AvailableCrewsCount: availableCrewsCount,
            LocosOutOfOrder: locosOutOfOrder,
            LocosOnActiveOrders: locosOnActiveOrders,
            RailcarsOffline: railcarsOffline,
            RailcarsOnHold: railcarsOnHold,
            Capacity: new VpTransportationCapacityDto(
                TotalLocos: totalLocos,
                LocosAvailableForOrders: locosAvailableForOrders,
                LocosOutbound: locosOutbound,
                MwExemptLocosActive: mwExemptLocosActive,
                BadOrderedLocos: badOrderedLocos,
                CrewsAvailable: crewsAvailableCount,
                TrainsInMotion: trainsInMotion,
                MwExemptLocos: mwExemptLocos));

        return Result<VpTransportationKpisDto>.Success(dto);
    }
}
