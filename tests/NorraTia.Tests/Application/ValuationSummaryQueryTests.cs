/*
 * Seeds an in-memory tenant database with rolling stock and valuation rows, runs
 * GetValuationSummaryQueryHandler over it and checks the totals and counts it reports. The first
 * test traces the fallback for each item's current value, from appraisal to stored value to
 * purchase price. The second checks that a deleted item and its valuation rows drop out of every
 * count. Each test names its own database with a new Guid, so no rows are shared between them.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Queries.Valuations;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// The collection value dashboard: each item counts at its latest appraisal, else its stored
/// current value, else its purchase price (TenantDbContext on EF InMemory).
/// </summary>
public class ValuationSummaryQueryTests
{
    [Fact]
    public async Task Current_value_falls_back_from_latest_appraisal_to_stored_value_to_purchase_price()
    {
        var organization = Guid.NewGuid();
        // A fresh Guid as the database name gives this test its own empty in-memory store.
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        // The tenant set here is the same organization that every entity and valuation below is
        // created for.
        context.SetTenantId(organization);

        var appraised = RollingStock.Create(organization, "ATSF", "Santa Fe", RollingStockType.Locomotive, "HO");
        appraised.UpdatePurchaseInfo(100m, null, null);
        // Stores a current value of 150, which the two Valuation rows added later outrank in the
        // asserted total.
        appraised.SetValuation(150m);
        var valued = RollingStock.Create(organization, "UP", "Union Pacific", RollingStockType.FreightCar, "HO");
        valued.UpdatePurchaseInfo(100m, null, null);
        valued.SetValuation(120m);
        var bought = RollingStock.Create(organization, "BN", "Burlington Northern", RollingStockType.FreightCar, "HO");
        bought.UpdatePurchaseInfo(80m, null, null);
        context.RollingStocks.AddRange(appraised, valued, bought);
        await context.SaveChangesAsync();
        context.Valuations.Add(new Valuation(organization, appraised.Id, 200m, ValuationSource.Manual, DateTime.UtcNow.AddDays(-30)));
        // Two appraisals 30 days apart: only the newer 210 counts for this item, not the older 200
        // or the stored 150.
        context.Valuations.Add(new Valuation(organization, appraised.Id, 210m, ValuationSource.Manual, DateTime.UtcNow));
        await context.SaveChangesAsync();

        var summary = await new GetValuationSummaryQueryHandler(context).HandleAsync(new GetValuationSummaryQuery(), default);

        // The purchase prices summed: 100 + 100 + 80 = 280.
        Assert.Equal(280m, summary.TotalPurchaseValue);
        // Traced per item: appraised takes its latest appraisal (210), valued has no appraisal and
        // takes its stored value (120), bought has neither and takes its purchase price (80), 410
        // in all.
        Assert.Equal(210m + 120m + 80m, summary.TotalCurrentValue);
        // Only the item with Valuation rows counts as valued, so the one with a stored value from
        // SetValuation still needs a valuation: 1 and 2.
        Assert.Equal(1, summary.ItemsWithValuations);
        Assert.Equal(2, summary.ItemsNeedingValuation);
    }

    [Fact]
    public async Task Valuations_of_deleted_stock_do_not_count_as_valued_items()
    {
        var organization = Guid.NewGuid();
        // The factory hands back a context already bound to this organization, on a new empty
        // database.
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), organization).CreateDbContext();

        var kept = RollingStock.Create(organization, "ATSF", "Santa Fe", RollingStockType.Locomotive, "HO");
        var sold = RollingStock.Create(organization, "UP", "Union Pacific", RollingStockType.FreightCar, "HO");
        context.RollingStocks.AddRange(kept, sold);
        await context.SaveChangesAsync();
        context.Valuations.Add(new Valuation(organization, sold.Id, 90m, ValuationSource.Manual, DateTime.UtcNow));
        await context.SaveChangesAsync();
        // Deleted after its valuation was saved, so the Valuation row remains while its stock is
        // gone.
        sold.Delete();
        await context.SaveChangesAsync();

        var summary = await new GetValuationSummaryQueryHandler(context).HandleAsync(new GetValuationSummaryQuery(), default);

        // The deleted item drops out, leaving only the kept one, and its lack of a valuation makes
        // it the one item needing valuation.
        Assert.Equal(1, summary.TotalItems);
        Assert.Equal(0, summary.ItemsWithValuations);
        Assert.Equal(1, summary.ItemsNeedingValuation);
    }
}
