/*
 * Seeds in-memory tenant databases with economy nodes and runs the transfer-arc loader over them
 * in one of two ways. Through EconomyIngestionRunner, the arcs are stored and inserts and skips
 * are counted. Through LoadAsync directly, the test inspects the single batch the loader yields.
 * Airport and Intermodal build nodes that share an external source id, and that shared id is how
 * the tests pair them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Economy.Ingestion;
using NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The derived transfer-arc source on the device-side TenantDbContext (EF InMemory): an airport and the
/// intermodal of the same identity a few km away become arcs stored by the ingestion runner, costed by
/// their distance; a pair beyond 15 km or outside the domestic box yields none.
/// </summary>
public class TransferArcDerivationEconomyDataLoaderTests
{
    /// <summary>
    /// Each call gets its own database name, so nodes from one test never reach another.
    /// </summary>
    private static TenantDbContext Open(params EconomyNode[] nodes)
    {
        var context = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>()
            .UseInMemoryDatabase(Guid.NewGuid().ToString()).Options).CreateDbContext();
        context.EconomyNodes.AddRange(nodes);
        context.SaveChanges();
        return context;
    }

    /// <summary>
    /// The ident also serves as the external source id under OURAIRPORTS.
    /// </summary>
    private static EconomyNode Airport(string ident, decimal lat, decimal lon) => EconomyNode.Create(
        EconomyMode.Air, EconomyNodeType.Airport, ident, lat, lon, "US", null, "Modern",
        null, externalSourceCode: "OURAIRPORTS", externalSourceId: ident);

    /// <summary>
    /// Named Ramp plus the id, and it carries the same id as its external source id under NTAD.
    /// That lets it match an airport built with the same ident.
    /// </summary>
    private static EconomyNode Intermodal(string id, decimal lat, decimal lon) => EconomyNode.Create(
        EconomyMode.Rail, EconomyNodeType.Intermodal, "Ramp " + id, lat, lon, "US", null, "Modern",
        null, externalSourceCode: "NTAD", externalSourceId: id);

    [Fact]
    public async Task Airport_and_nearby_intermodal_are_stored_as_arcs_costed_by_distance()
    {
        var airport = Airport("KMEM", 35.00m, -90.00m);
        var ramp = Intermodal("KMEM", 35.05m, -90.00m); // 5.56 km north = 3.455 statute miles
        using var context = Open(airport, ramp);
        var runner = new EconomyIngestionRunner(context, new LicenseEnforcementGuard(NullLogger<LicenseEnforcementGuard>.Instance));

        var result = await runner.RunAsync(new TransferArcDerivationEconomyDataLoader(context));

        // One pair yields four arcs. The test pins down two of them: the airport's outbound Air
        // arc, and the ramp's reverse Truck arc, whose identity key is the outbound key plus |rev.
        Assert.Equal(4, result.TotalInserted);
        var arcs = await context.EconomyTradeArcs.ToListAsync();
        Assert.Equal(4, arcs.Count);
        var outbound = Assert.Single(arcs, a => a.FromNodeId == airport.Id && a.PrimaryMode == EconomyMode.Air);
        Assert.Equal(ramp.Id, outbound.ToNodeId);
        // The per-unit distance cost equals the distance in statute miles. 0.05° of latitude times
        // about 111.2 km per degree is 5.56 km, and 5.56 divided by 1.609 is 3.455 miles.
        Assert.Equal(3.455, (double)outbound.PerUnitDistanceCost, 0.001);
        Assert.Single(arcs, a => a.FromNodeId == ramp.Id && a.PrimaryMode == EconomyMode.Truck
            && a.ArcIdentityKey == outbound.ArcIdentityKey + "|rev");
        // A second run over the same context finds all four identity keys already stored, so it
        // skips all four.
        Assert.Equal(4, (await runner.RunAsync(new TransferArcDerivationEconomyDataLoader(context))).TotalSkipped);
    }

    [Fact]
    public async Task Pair_beyond_range_or_outside_the_domestic_box_yields_no_arc()
    {
        // 0.30° of latitude is about 33 km. The Alaska pair sits on one point, so distance cannot
        // rule it out and only the box can.
        using var context = Open(
            Airport("KFAR", 35.00m, -90.00m), Intermodal("KFAR", 35.30m, -90.00m),  // 33 km apart
            Airport("PANC", 61.17m, -150.00m), Intermodal("PANC", 61.17m, -150.00m)); // Alaska

        // The loader yields exactly one batch even when that batch has no arcs.
        var batch = Assert.Single(await new TransferArcDerivationEconomyDataLoader(context).LoadAsync().ToListAsync());

        Assert.Empty(batch.TradeArcs);
    }

    [Fact]
    public async Task Seaport_is_linked_to_the_same_code_terminal_in_range_when_the_first_one_lies_beyond()
    {
        var port = EconomyNode.Create(EconomyMode.Waterway, EconomyNodeType.Seaport, "Port of Mobile", 30.70m, -88.04m, "US", null, "Modern",
            null, externalSourceCode: "WPI", externalSourceId: "7830");
        EconomyNode Terminal(decimal lat) => EconomyNode.Create(EconomyMode.Rail, EconomyNodeType.Terminal, "Terminal 7830", lat, -88.04m, "US", null, "Modern",
            null, externalSourceCode: "NTAD", externalSourceId: "7830");
        // Both terminals carry external id 7830, the same as the port.
        var far = Terminal(31.00m);   // 33 km north
        var near = Terminal(30.75m);  // 5.6 km north
        using var context = Open(port, far, near);

        var batch = Assert.Single(await new TransferArcDerivationEconomyDataLoader(context).LoadAsync().ToListAsync());

        // There are eight arcs, and each touches the near terminal. The same-code terminal that is
        // out of range is passed over, and the one in range is used.
        Assert.Equal(8, batch.TradeArcs.Count);
        Assert.All(batch.TradeArcs, a => Assert.Contains(near.Id, new[] { a.FromNodeId, a.ToNodeId }));
        Assert.Contains(batch.TradeArcs, a => a.FromNodeId == port.Id && a.PrimaryMode == EconomyMode.Waterway);
    }
}
