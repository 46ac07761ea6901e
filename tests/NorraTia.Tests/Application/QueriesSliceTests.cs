/*
 * Runs two read-side handlers directly on a fresh in-memory TenantDbContext in each test: the
 * maintenance report, which gets its tenant from a stub ITenantService, and the rolling stock
 * picker. Each test saves entities built with domain factory methods, then compares the handler's
 * counts, totals and filtered lists with values worked out from the seed.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.Maintenance;
using NorraTia.Application.Queries.RollingStock;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Read-side queries over the tenant database (TenantDbContext on EF InMemory).
/// </summary>
public class QueriesSliceTests
{
    /// <summary>
    /// FixedTenant always reports the id it was constructed with, and its Set and Clear methods do
    /// nothing, so the tenant cannot change during a test.
    /// </summary>
    private sealed class FixedTenant(Guid tenantId) : ITenantService
    {
        public Guid? CurrentTenantId => tenantId;
        public Guid GetCurrentTenantId() => tenantId;
        public void SetCurrentTenant(Guid id) { }
        public void ClearCurrentTenant() { }
    }

    /// <summary>
    /// Each context gets a database of its own, with its tenant set to the organization that the
    /// seeded entities use.
    /// </summary>
    private static TenantDbContext NewContext(Guid organization)
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        var context = new TenantDbContext(options);
        context.SetTenantId(organization);
        return context;
    }

    [Fact]
    public async Task Maintenance_report_counts_overdue_and_upcoming_work_cost_and_compliance()
    {
        var organization = Guid.NewGuid();
        using var context = NewContext(organization);
        var engine = RollingStock.Create(organization, "ATSF", "Santa Fe", RollingStockType.Locomotive, "HO");
        context.RollingStocks.Add(engine);
        var now = DateTime.UtcNow;
        // There are three records: one due 10 days ago, one due in 5 days, and one that was due 20
        // days ago and is completed below with an actual cost of 50 against its estimate of 40.
        var overdue = MaintenanceRecord.Create(organization, engine.Id, MaintenanceType.Wheels, "Wheel check", now.AddDays(-10), 20m);
        var upcoming = MaintenanceRecord.Create(organization, engine.Id, MaintenanceType.Lubrication, "Lubrication", now.AddDays(5), 15m);
        var done = MaintenanceRecord.Create(organization, engine.Id, MaintenanceType.Motor, "Motor swap", now.AddDays(-20), 40m);
        done.Complete(50m, null);
        context.MaintenanceRecords.AddRange(overdue, upcoming, done);
        await context.SaveChangesAsync();

        var report = await new GetMaintenanceReportQueryHandler(context, new FixedTenant(organization))
            .HandleAsync(new GetMaintenanceReportQuery());

        Assert.Equal(1, report.OverdueCount);
        Assert.Equal(1, report.UpcomingCount);
        Assert.Equal("High", Assert.Single(report.UpcomingItems).Priority);
        // Only the completed record's actual cost of 50 counts; the estimates of 20, 15 and 40 do
        // not.
        Assert.Equal(50m, report.TotalCost);
        // The expected 33 matches one completed record out of three, as a whole percentage.
        Assert.Equal(33, report.ScheduleCompliance);
    }

    [Fact]
    public async Task Rolling_stock_picker_leaves_out_items_already_on_active_or_sold_listings()
    {
        var organization = Guid.NewGuid();
        using var context = NewContext(organization);
        var listed = RollingStock.Create(organization, "UP", "Union Pacific", RollingStockType.FreightCar, "HO");
        var sold = RollingStock.Create(organization, "BN", "Burlington Northern", RollingStockType.FreightCar, "HO");
        var drafted = RollingStock.Create(organization, "SP", "Southern Pacific", RollingStockType.FreightCar, "HO");
        context.RollingStocks.AddRange(listed, sold, drafted);
        var seller = Guid.NewGuid();
        // The first listing is published and stays active; the second is published and then sold;
        // the third is only created.
        var active = MarketplaceListing.Create(organization, listed.Id, seller, "Boxcar", "Good", 2500);
        active.Publish();
        var gone = MarketplaceListing.Create(organization, sold.Id, seller, "Hopper", "Fair", 1500);
        gone.Publish();
        gone.MarkAsSold(Guid.NewGuid(), 1500);
        context.MarketplaceListings.AddRange(active, gone, MarketplaceListing.Create(organization, drafted.Id, seller, "Tank car", "New", 3000));
        await context.SaveChangesAsync();

        // The handler gets only the context, so its tenant comes from the context's SetTenantId.
        var handler = new GetUserRollingStockQueryHandler(context);
        // With ExcludeListedItems set, only the item whose listing was never published remains;
        // without it, all three items are returned.
        var unlisted = await handler.HandleAsync(new GetUserRollingStockQuery { ExcludeListedItems = true }, default);
        var all = await handler.HandleAsync(new GetUserRollingStockQuery(), default);

        Assert.Equal(drafted.Id, Assert.Single(unlisted).Id);
        Assert.Equal(3, all.Count);
    }
}
