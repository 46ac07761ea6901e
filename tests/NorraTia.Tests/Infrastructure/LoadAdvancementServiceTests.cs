/*
 * Runs one daily-boundary pass of LoadAdvancementService over era 1 and checks both the counts it
 * returns and the SimLoadEvents it writes. Each test seeds SimLoad rows in a TenantDbContext on an
 * EF Core in-memory database, saves them, then calls AdvanceLoadsForEraAsync(1, 7) once. Loads
 * already marked in transit are delivered or advanced. A load left as created is expected to come
 * out InTransit with a single Departed event.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The daily boundary moves every load of an era one day along its route and logs what happened.
/// </summary>
public class LoadAdvancementServiceTests
{
    [Fact]
    public async Task Daily_boundary_delivers_short_hauls_advances_long_ones_and_departs_new_loads()
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        // The helper only tracks each new load; the SaveChangesAsync after all three are built
        // writes them in one go.
        SimLoad Load(string waybill, decimal miles)
        {
            var load = SimLoad.Create(1, waybill, "Coal", 100m, 10, "Mine", "WV", "Plant", "OH", miles, 1, 3);
            context.SimLoads.Add(load);
            return load;
        }
        // W-1's 500 miles fits inside one day's 600, so it is the delivered load; W-2's 2000 miles
        // does not, so it is the advanced one.
        Load("W-1", 500m).MarkInTransit();   // 25 mph x 24 h = 600 mi a day
        Load("W-2", 2000m).MarkInTransit();
        // W-3 is never marked in transit, so it is the load the boundary should depart.
        var fresh = Load("W-3", 800m);
        await context.SaveChangesAsync();

        var service = new LoadAdvancementService(context, new OperationsClockService(), NullLogger<LoadAdvancementService>.Instance);
        var result = await service.AdvanceLoadsForEraAsync(1, 7);

        Assert.Equal(1, result.LoadsDelivered);
        Assert.Equal(1, result.LoadsAdvanced);
        // The service works through the same context, so the tracked instance held here shows the
        // status it set.
        Assert.Equal(SimLoadStatus.InTransit, fresh.Status);
        var events = await context.SimLoadEvents.ToListAsync();
        var delivered = Assert.Single(events, e => e.EventType == SimLoadEventType.Delivered);
        Assert.Equal("OH", delivered.Region);
        Assert.Equal("DailyBoundaryProcessor", delivered.PerformedBy);
        Assert.Contains("Transit: 4 days", delivered.Description);
        Assert.Single(events, e => e.EventType == SimLoadEventType.Departed && e.LoadId == fresh.Id);
    }

    [Fact]
    public async Task Daily_boundary_departs_new_loads_of_an_era_with_nothing_under_way()
    {
        // Nothing is in transit here, so the pass has no load to deliver or advance but must still
        // depart the new one.
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        var fresh = SimLoad.Create(1, "W-1", "Coal", 100m, 10, "Mine", "WV", "Plant", "OH", 800m, 1, 3);
        context.SimLoads.Add(fresh);
        await context.SaveChangesAsync();

        var service = new LoadAdvancementService(context, new OperationsClockService(), NullLogger<LoadAdvancementService>.Instance);
        await service.AdvanceLoadsForEraAsync(1, 7);

        Assert.Equal(SimLoadStatus.InTransit, fresh.Status);
        Assert.Single(await context.SimLoadEvents.ToListAsync(), e => e.EventType == SimLoadEventType.Departed && e.LoadId == fresh.Id);
    }
}
