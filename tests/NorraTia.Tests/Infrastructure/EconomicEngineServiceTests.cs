/*
 * Builds the economic engine on an in-memory TenantDbContext for one organization, taking its
 * route calculator and query dispatcher from the application's service registrations with the
 * pipeline behaviours removed. Two tests seed a layout whose spur is anchored to a grain-origin
 * industry with a matching destination. They then check how monthly demand becomes shipment
 * ledgers under the layout's throughput ceiling. The third test seeds a pending ledger, a gateway
 * linked to the layout, an edge and a carrier with corridor and rate card, and checks the priced
 * leg that routing creates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The economic engine on the device-side TenantDbContext (EF InMemory): a layout's anchored
/// industry demand becomes shipments, capped by the layout's monthly throughput ceiling.
/// </summary>
public class EconomicEngineServiceTests
{
    private static readonly Guid Org = Guid.NewGuid();

    /// <summary>
    /// Returns the provider so each test disposes it; the same context instance is registered as
    /// the application's database context, so the engine and the dispatched query handlers read and
    /// write the same rows.
    /// </summary>
    private static (EconomicEngineService Engine, TenantDbContext Context, ServiceProvider Provider) Open()
    {
        var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        // Tenant set to the organization FixedTenant reports.
        context.SetTenantId(Org);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddApplication();
        // The handlers run without the host's pipeline behaviours (usage tracking, exception store).
        services.RemoveAll(typeof(NorraTia.Application.Common.Behaviors.IPipelineBehavior<,>));
        services.AddSingleton<IApplicationDbContext>(context);
        services.AddSingleton<ITenantService>(new FixedTenant(Org));
        var provider = services.BuildServiceProvider();
        var engine = new EconomicEngineService(context, NullLogger<EconomicEngineService>.Instance,
            provider.GetRequiredService<IEconomyRouteCalculator>(), provider.GetRequiredService<IQueryDispatcher>());
        return (engine, context, provider);
    }

    /// <summary>
    /// Reports one fixed tenant; set and clear are ignored.
    /// </summary>
    private sealed class FixedTenant(Guid tenantId) : ITenantService
    {
        public Guid? CurrentTenantId => tenantId;
        public Guid GetCurrentTenantId() => tenantId;
        public void SetCurrentTenant(Guid id) { }
        public void ClearCurrentTenant() { }
    }

    /// <summary>
    /// Seeds an operational layout with a traffic profile, a grain-origin industry its spur is
    /// anchored to, and a grain-destination industry, both moving monthlyCars cars a month;
    /// industrySpots and sessionsPerMonth feed the layout's throughput ceiling.
    /// </summary>
    private static Guid AnchoredLayout(TenantDbContext context, int industrySpots, int sessionsPerMonth, decimal monthlyCars)
    {
        // Ids are given on Add, so each row is added before its id is used.
        var layout = Layout.Create(Org, "Valley Branch", "HO", LayoutStatus.Operational);
        context.Add(layout);
        var profile = LayoutTrafficProfile.Create(layout.Id, Org);
        profile.UpdateCapacity(100, 10, 50, industrySpots);
        profile.SetSessionsPerMonth(sessionsPerMonth);
        // Mill and elevator sit a degree apart in latitude and longitude, both in the Modern era
        // the tests run in.
        var mill = EconomyIndustry.Create("Valley Mill", "GrainProcessor", null, null, 45m, -100m, "USA", null, null, null, "Modern", null);
        var farm = EconomyIndustry.Create("Plains Elevator", "GrainElevator", null, null, 46m, -101m, "USA", null, null, null, "Modern", null);
        var layoutIndustry = LayoutIndustry.Create(layout.Id, Org, "Mill spur", "GrainProcessor");
        context.AddRange(profile, mill, farm, layoutIndustry);
        context.AddRange(
            LayoutIndustryAnchor.Create(Org, layoutIndustry.Id, mill.Id, 1m),
            IndustryCapability.Create(mill.Id, "GRAIN", FlowDirection.Origin, monthlyCars, "Cars", LoadType.Bulk, null),
            IndustryCapability.Create(farm.Id, "GRAIN", FlowDirection.Destination, monthlyCars, "Cars", LoadType.Bulk, null));
        context.SaveChanges();
        return layout.Id;
    }

    [Fact]
    public async Task Anchored_demand_becomes_shipments_from_the_anchor_to_its_counterpart()
    {
        var (engine, context, provider) = Open();
        using var _ = provider;
        var layoutId = AnchoredLayout(context, industrySpots: 30, sessionsPerMonth: 10, monthlyCars: 300);

        var result = await engine.MaterializeFreightDemandAsync(layoutId, new DateTime(2020, 5, 1), "Modern");

        // 300 cars a month is 10 a day, under the 300 / 30 = 10 a day ceiling: two 5-car shipments.
        Assert.False(result.SoftCapped);
        Assert.Equal(2, result.ShipmentsCreated);
        // IgnoreQueryFilters reads every ledger row, bypassing any global query filter on the set.
        var ledgers = await context.Set<ShipmentLedger>().IgnoreQueryFilters().ToListAsync();
        Assert.Equal(2, ledgers.Count);
        Assert.All(ledgers, l => Assert.Equal("GRAIN", l.OriginalCommodity));
    }

    [Fact]
    public async Task Demand_over_the_layout_ceiling_is_scaled_down_and_flagged()
    {
        var (engine, context, provider) = Open();
        using var _ = provider;
        // 10 industry spots over 3 sessions a month, against 3000 cars a month of demand.
        var layoutId = AnchoredLayout(context, industrySpots: 10, sessionsPerMonth: 3, monthlyCars: 3000);

        var ceiling = await engine.ComputeLayoutMonthlyThroughputAsync(layoutId);
        var result = await engine.MaterializeFreightDemandAsync(layoutId, new DateTime(2020, 5, 1), "Modern");

        // The numbers fit spots × sessions: 10 × 3 gives 30 cars a month here, as 30 × 10 gave the
        // 300 of the first test.
        Assert.Equal(30, ceiling.MonthlyCeilingCars);
        // A 30-car ceiling is expected to fall in the Micro tier.
        Assert.Equal(NodeTier.Micro, ceiling.Tier);
        // 100 cars a day against a 1-car-a-day ceiling: one shipment, soft-capped with guidance.
        Assert.True(result.SoftCapped);
        Assert.Equal(1, result.ShipmentsCreated);
        // The guidance text names the ceiling that was applied.
        Assert.Contains("ceiling", result.Guidance);
    }

    [Fact]
    public async Task Pending_shipment_is_routed_to_the_layout_gateway_with_a_priced_carrier_leg()
    {
        var (engine, context, provider) = Open();
        using var _ = provider;
        // The layout, a gateway yard and an origin yard a degree apart, and a rail carrier made by
        // CreateNpc.
        var layout = Layout.Create(Org, "Valley Branch", "HO", LayoutStatus.Operational);
        var gateway = EconomyNode.Create(EconomyMode.Rail, EconomyNodeType.Yard, "Valley Gateway", 45m, -100m, "USA", null, "Modern", null);
        var origin = EconomyNode.Create(EconomyMode.Rail, EconomyNodeType.Yard, "Plains Yard", 46m, -101m, "USA", null, "Modern", null);
        var carrier = Carrier.CreateNpc("Plains Northern", "PN", null, null, "[\"Rail\"]", 1900, null, null);
        context.AddRange(layout, gateway, origin, carrier);
        // The layout's interchange is linked to the gateway node, where routing is expected to
        // deliver the shipment.
        var connection = LayoutNetworkConnection.Create(layout.Id, Org, "Valley interchange", default, "VALLEY", default);
        connection.LinkToGraphNode(gateway.Id);
        // A pending GRAIN ledger for this organization and layout starting at the origin node;
        // 453590 is the weight read as 453.59 t below.
        var ledger = ShipmentLedger.Create(Guid.NewGuid(), Guid.NewGuid(), "GRAIN", 453590m, 0L, new[] { Org }, new[] { layout.Id }, origin.Id);
        // One 100 km rail edge from origin to gateway, the carrier's corridor over the same pair,
        // and a GRAIN rail rate card at 0.05 per ton-km.
        context.AddRange(connection, ledger,
            EconomyEdge.Create(origin.Id, gateway.Id, EconomyMode.Rail, 100m, 2m, null, "Modern", null),
            CarrierCorridor.Create(carrier.Id, origin.Id, gateway.Id, EconomyMode.Rail, 20, "Modern", null),
            CarrierRateCard.Create(carrier.Id, "GRAIN", EconomyMode.Rail, "0-500", "Modern", 0.05m, null, null, null, 1900, null));
        await context.SaveChangesAsync();

        var result = await engine.RouteShipmentsForLayoutAsync(layout.Id, new DateTime(2020, 5, 1), "Modern");

        Assert.Equal(1, result.ShipmentsRouted);
        Assert.Equal(1, result.LegsWithCarrier);
        // No guidance is expected once a route and a carrier are found.
        Assert.Null(result.Guidance);
        // The single leg is read past query filters and must name the seeded carrier.
        var leg = Assert.Single(await context.Set<ShipmentLeg>().IgnoreQueryFilters().ToListAsync());
        Assert.Equal(carrier.Id, leg.CarrierId);
        // 453.59 t × 100 km × 0.05 per ton-km = 2,267.95, in micro-cents.
        Assert.Equal(2_267_950_000L, leg.PostedRevenueMicroCents);
    }
}
