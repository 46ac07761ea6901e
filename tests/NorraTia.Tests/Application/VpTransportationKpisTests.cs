/*
 * Tests for the VP Transportation dashboard KPI query. Each test seeds an in-memory tenant
 * database through a callback, dispatches GetVpTransportationDashboardKpisQuery, and compares the
 * returned DTO with the expected values. RunAsync fixes the order: seed and save in one scope,
 * optionally switch the tenant, then query in a second scope. The helpers build crew assignments
 * with a backdated start, rolling stock that belongs to the operator organization, and a health
 * row with every subsystem operational.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Application.Queries.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// The VP Transportation dashboard KPIs, dispatched through the desktop composition on the device-side
/// TenantDbContext (EF InMemory, operator tenant).
/// </summary>
public class VpTransportationKpisTests
{
    /// <summary>
    /// Every seeded row belongs to this organization, which is the same tenant that
    /// InMemoryTenantContexts binds contexts to when no tenant is given.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;
    /// <summary>
    /// The query is filtered by this layout id. Orders and wire edges given any other layout id are
    /// expected to be left out of the counts.
    /// </summary>
    private static readonly Guid Layout = Guid.NewGuid();

    /// <summary>
    /// Seeding and querying happen in separate scopes, so the query reads saved rows through its
    /// own context. A tenant, when given, is switched only on the query scope, after the data is
    /// already saved under Org.
    /// </summary>
    private static async Task<VpTransportationKpisDto> RunAsync(Action<TenantDbContext> seed, string eraCode = "", Guid? tenant = null)
    {
        // Desktop() with no options creates a new database for every call, so two RunAsync calls
        // never share rows even when they use the same seed.
        var services = InMemoryTenantContexts.Desktop();
        using var provider = services.BuildServiceProvider();
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            seed(context);
            await context.SaveChangesAsync();
        }
        using var run = provider.CreateScope();
        // The seed scope has already been disposed at this point, so switching the tenant here
        // affects only how the query sees the data.
        if (tenant is { } selected) run.ServiceProvider.GetRequiredService<ITenantService>().SetCurrentTenant(selected);
        var result = await run.ServiceProvider.GetRequiredService<IDispatcher>()
            .QueryAsync(new GetVpTransportationDashboardKpisQuery { LayoutId = Layout, EraCode = eraCode });
        // Asserting success here makes a failed query fail the test at this line instead of at a
        // null Value further on.
        Assert.True(result.IsSuccess);
        return result.Value!;
    }

    /// <summary>
    /// The time argument is the length of open duty in minutes. For example, 660 means the
    /// assignment started 11 hours ago.
    /// </summary>
    private static CrewAssignment OpenAssignment(TenantDbContext context, CrewMember crew, double minutesAgo)
    {
        var assignment = CrewAssignment.Create(Org, crew.Id, Guid.NewGuid(), 3);
        context.CrewAssignments.Add(assignment);
        // The start time is written through the change tracker after Add. At that point the entry
        // is tracked as Added, so the backdated value is the one that gets saved.
        context.Entry(assignment).Property(a => a.AssignedAtUtc).CurrentValue = DateTime.UtcNow.AddMinutes(-minutesAgo);
        return assignment;
    }

    /// <summary>
    /// All stock shares the same marks, name and scale; only the type varies. The stock is added to
    /// the context but not saved, so callers may still change its fields before the seed is saved.
    /// </summary>
    private static RollingStock Stock(TenantDbContext context, RollingStockType type)
    {
        var stock = RollingStock.Create(Org, "ATSF", "Santa Fe", type, "HO");
        context.RollingStocks.Add(stock);
        return stock;
    }

    /// <summary>
    /// This row is not added to any context; the caller has to put it in RollingStockHealth. It can
    /// also be changed first, as the body-unknown case does.
    /// </summary>
    private static RollingStockHealth Healthy(RollingStock stock) => new()
    {
        OrganizationId = Org, RollingStockId = stock.Id,
        DriveSystemStatus = HealthStatus.Operational, BrakingSystemStatus = HealthStatus.Operational,
        BodyStatus = HealthStatus.Operational, ElectronicsStatus = HealthStatus.Operational,
        FluidSystemsStatus = HealthStatus.Operational,
    };

    [Fact]
    public async Task Dashboard_counts_routes_crews_wire_locomotives_orders_and_railcars()
    {
        // Of the four routes, the expected count of one active route leaves out the escalated one,
        // the settled one and the unassigned one.
        var kpis = await RunAsync(context =>
        {
            context.TrainRoutes.AddRange(
                new TrainRoute { OrganizationId = Org, Status = RouteStatus.Assigned, DispatchedAtUtc = DateTime.UtcNow },
                new TrainRoute { OrganizationId = Org, Status = RouteStatus.Assigned, DecisionStatus = CrewDecisionStatus.Escalated, DispatchedAtUtc = DateTime.UtcNow },
                new TrainRoute { OrganizationId = Org, Status = RouteStatus.Assigned, DispatchedAtUtc = DateTime.UtcNow, SettledAtUtc = DateTime.UtcNow },
                new TrainRoute { OrganizationId = Org, Status = RouteStatus.Unassigned });

            // Four crews are seeded. The expected two available crews exclude the one with open
            // duty and the soft-deleted one.
            var overLimit = CrewMember.Create(Org, "Ada", "A1");
            var free = CrewMember.Create(Org, "Bo", "B2");
            var released = CrewMember.Create(Org, "Cy", "C3");
            var retired = CrewMember.Create(Org, "Di", "D4");
            retired.DeletedAt = DateTime.UtcNow;
            context.CrewMembers.AddRange(overLimit, free, released, retired);
            // No era thresholds are seeded and the default era code is used, so the defaults
            // decide here. The 660 minutes of open duty is expected to count as one crew over the
            // limit.
            OpenAssignment(context, overLimit, 660);
            // Release closes the assignment, so this crew is expected to be available even though
            // its duty began 700 minutes ago.
            OpenAssignment(context, released, 700).Release();

            var wire = LayoutGraphEdge.Create(Layout, Org, Guid.NewGuid(), Guid.NewGuid(), "Straight", "Main", null, null);
            // Kind is set after Create, and this wire edge is on this test's layout. Its Isolated
            // status is what should produce "Offline".
            wire.Kind = GraphEdgeKind.Wire;
            wire.SetOperationalStatus(OperationalStatus.Isolated);
            context.LayoutGraphEdges.Add(wire);

            // Five locomotive-class units are expected in TotalLocos, and the DPU is one of them.
            // ready is the one MW-exempt unit, and badOrdered, with a Malfunction work order, is
            // the one bad-ordered unit.
            var ready = Stock(context, RollingStockType.Locomotive);
            ready.MWExempt = true;
            var badOrdered = Stock(context, RollingStockType.DPU);
            badOrdered.WorkOrderStatus = LocomotiveWorkOrderStatus.Malfunction;
            // noHealthRow has no RollingStockHealth row at all, and bodyUnknown has every
            // subsystem operational except its body, which is Unknown.
            var noHealthRow = Stock(context, RollingStockType.Locomotive);
            var taggedOut = Stock(context, RollingStockType.Locomotive);
            taggedOut.IsTaggedOut = true;
            var bodyUnknown = Stock(context, RollingStockType.Locomotive);
            var bodyUnknownHealth = Healthy(bodyUnknown);
            bodyUnknownHealth.BodyStatus = HealthStatus.Unknown;
            context.RollingStockHealth.AddRange(Healthy(ready), Healthy(taggedOut), bodyUnknownHealth);
            // Only the Approved order and the Running order are on this layout and not delivered,
            // which gives the expected two locomotives on active orders. The fourth order is on
            // another layout.
            context.Orders.AddRange(
                new Order { OrganizationId = Org, LayoutId = Layout, Status = OrderStatus.Approved, LocomotiveId = ready.Id },
                new Order { OrganizationId = Org, LayoutId = Layout, Status = OrderStatus.Running, LocomotiveId = noHealthRow.Id, MovementOrderNumber = "MO-7" },
                new Order { OrganizationId = Org, LayoutId = Layout, Status = OrderStatus.Delivered, LocomotiveId = badOrdered.Id },
                new Order { OrganizationId = Org, LayoutId = Guid.NewGuid(), Status = OrderStatus.Approved, LocomotiveId = taggedOut.Id });

            // Three railcars each carry a fault flag (not ready to pull, air in maintenance, and
            // derailed with ready-to-pull in maintenance), and the tank car carries none. Both
            // offline and on hold are expected to be 2.
            Stock(context, RollingStockType.FreightCar).ReadyToPullStatus = ReadyToPullStatus.No;
            Stock(context, RollingStockType.BoxCar).AirInTrainStatus = AirInTrainStatus.Maintenance;
            var derailed = Stock(context, RollingStockType.Hopper);
            derailed.IsDerailed = IsDerailedStatus.Yes;
            derailed.ReadyToPullStatus = ReadyToPullStatus.Maintenance;
            Stock(context, RollingStockType.Tank);
        });

        // Comparing the whole record means that a change to any single KPI or capacity figure
        // fails this assertion.
        Assert.Equal(new VpTransportationKpisDto(
            ActiveRoutesCount: 1, ApproachingPairsCount: 0, CrewsOverLimitCount: 1, WireStatus: "Offline",
            AvailableCrewsCount: 2, LocosOutOfOrder: 1, LocosOnActiveOrders: 2, RailcarsOffline: 2, RailcarsOnHold: 2,
            Capacity: new VpTransportationCapacityDto(
                TotalLocos: 5, LocosAvailableForOrders: 1, LocosOutbound: 1, MwExemptLocosActive: 1,
                BadOrderedLocos: 1, CrewsAvailable: 2, TrainsInMotion: 2, MwExemptLocos: 1)), kpis);
    }

    [Fact]
    public async Task Era_work_limits_split_open_duty_into_approaching_and_over_limit_and_defaults_apply_otherwise()
    {
        // The Modern era gets a soft limit of 600 minutes and a hard limit of 720. near, at 650,
        // falls between them, while over's two assignments, at 730 and 800, both pass 720.
        void Seed(TenantDbContext context)
        {
            context.IncidentThresholds.AddRange(
                IncidentThreshold.Create(RailroadEra.Modern, IncidentThresholdKey.WorkLimitSoftMinutes, 600m),
                IncidentThreshold.Create(RailroadEra.Modern, IncidentThresholdKey.WorkLimitHardMinutes, 720m));
            var near = CrewMember.Create(Org, "Ada", "A1");
            var over = CrewMember.Create(Org, "Bo", "B2");
            context.CrewMembers.AddRange(near, over);
            OpenAssignment(context, near, 650);
            OpenAssignment(context, over, 730);
            // over has two open assignments but is expected to count once over the limit, so crews
            // are counted, not assignments.
            OpenAssignment(context, over, 800);
        }

        var modern = await RunAsync(Seed, "Modern");
        // An era code with no thresholds falls back to the defaults. There both crews are expected
        // over the limit and none approaching, so the default hard limit is at or below 650
        // minutes.
        var unknownEra = await RunAsync(Seed, "NoSuchEra");

        Assert.Equal((1, 1), (modern.ApproachingPairsCount, modern.CrewsOverLimitCount));
        Assert.Equal((0, 2), (unknownEra.ApproachingPairsCount, unknownEra.CrewsOverLimitCount));
    }

    [Fact]
    public async Task Crews_over_limit_count_only_the_selected_organizations_open_assignments()
    {
        // The device's contexts stay on the operator organization when another tenant is selected.
        var kpis = await RunAsync(context =>
        {
            // The crew and its 700-minute open duty are saved under Org, but the query runs with a
            // random tenant selected, so no crew is expected over the limit.
            var crew = CrewMember.Create(Org, "Ada", "A1");
            context.CrewMembers.Add(crew);
            OpenAssignment(context, crew, 700);
        }, tenant: Guid.NewGuid());

        Assert.Equal(0, kpis.CrewsOverLimitCount);
    }

    [Fact]
    public async Task Wire_stays_online_when_only_track_edges_or_another_layouts_wires_are_isolated()
    {
        var kpis = await RunAsync(context =>
        {
            // Three edges are seeded: an isolated track edge, which keeps the default Kind; an
            // isolated wire on another layout; and an idle wire on this layout. None of them
            // should make the wire status Offline.
            var track = LayoutGraphEdge.Create(Layout, Org, Guid.NewGuid(), Guid.NewGuid(), "Straight", "Main", null, null);
            track.SetOperationalStatus(OperationalStatus.Isolated);
            var elsewhere = LayoutGraphEdge.Create(Guid.NewGuid(), Org, Guid.NewGuid(), Guid.NewGuid(), "Straight", "Main", null, null);
            elsewhere.Kind = GraphEdgeKind.Wire;
            elsewhere.SetOperationalStatus(OperationalStatus.Isolated);
            var wire = LayoutGraphEdge.Create(Layout, Org, Guid.NewGuid(), Guid.NewGuid(), "Straight", "Main", null, null);
            wire.Kind = GraphEdgeKind.Wire;
            wire.SetOperationalStatus(OperationalStatus.Idle);
            context.LayoutGraphEdges.AddRange(track, elsewhere, wire);
        });

        Assert.Equal("Online", kpis.WireStatus);
    }
}
