using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Services.Economy.Ledger;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.Economy;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Period-end settlement on the device-side TenantDbContext (EF InMemory): accrual posts a carrier
/// leg's mileage charge once per period, and clearing settles the batch into the pair's account.
/// </summary>
public class SettlementServicesTests
{
    private static readonly DateTime PeriodStart = new(2020, 5, 1);
    private static readonly DateTime PeriodEnd = new(2020, 5, 31);

    private sealed class TestEnvironment : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = "Test";
        public string ApplicationName { get; set; } = "NorraTia.Tests";
        public string ContentRootPath { get; set; } = AppContext.BaseDirectory;
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
    }

    /// <summary>
    /// A layout organization's context holding its layout, the accrual flag on, a Modern mileage
    /// tariff of 0.10 a mile and one carrier's 100 km rail leg from <paramref name="departs"/> to
    /// <paramref name="arrives"/>, with the feature flags read from it.
    /// </summary>
    private static async Task<(TenantDbContext Context, Layout Layout, FeatureFlagService Flags)> OneLegAsync(DateTime departs, DateTime arrives)
    {
        var layoutOrg = Guid.NewGuid();
        var carrierOrg = Guid.NewGuid();
        var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        context.SetTenantId(layoutOrg);

        var layout = Layout.Create(layoutOrg, "Valley Branch", "HO", LayoutStatus.Operational);
        var carrier = Carrier.CreateNpc("Plains Northern", "PN", null, null, "[\"Rail\"]", 1900, null, null, carrierOrg);
        context.AddRange(layout, carrier,
            FeatureFlag.Create("SettlementAccrual", "Settlement accrual", null, true, 100, "Economy", FeatureFlag.AllEnvironments, "test"),
            SettlementTariff.Create("Modern", SettlementCategory.Mileage, default, default, 0.10m, null, true, 1900, null, 2020));
        var ledger = ShipmentLedger.Create(Guid.NewGuid(), Guid.NewGuid(), "GRAIN", 453590m, 0L, new[] { layoutOrg }, new[] { layout.Id });
        context.Add(ledger);
        context.Add(ShipmentLeg.Create(ledger.Id, 1, Guid.NewGuid(), Guid.NewGuid(), EconomyMode.Rail, carrier.Id,
            departs, arrives, 100m, null, null));
        await context.SaveChangesAsync();

        var flags = new FeatureFlagService(context, new MemoryCache(new MemoryCacheOptions()),
            NullLogger<FeatureFlagService>.Instance, new HostEnvironmentAccessor(new TestEnvironment()));
        return (context, layout, flags);
    }

    [Fact]
    public async Task Accrual_posts_the_mileage_charge_once_and_clearing_settles_it_into_the_account()
    {
        var (context, layout, flags) = await OneLegAsync(PeriodStart.AddDays(2), PeriodStart.AddDays(3));
        var accrual = new SettlementAccrualService(context, new SettlementTariffResolver(context), flags);

        var first = await accrual.AccrueForLayoutAsync(layout.Id, PeriodStart, PeriodEnd, "Modern");
        var rerun = await accrual.AccrueForLayoutAsync(layout.Id, PeriodStart, PeriodEnd, "Modern");

        // 100 km is 62.1371 miles; at 0.10 a mile that is 6.21371, in micro-cents 6,213,710.
        Assert.Equal(1, first.LineItemsCreated);
        Assert.Equal(6_213_710L, first.TotalAccruedMicroCents);
        Assert.Equal(0, rerun.LineItemsCreated);

        // The ledger flag is off, so no signer, canonical ledger or SQL lock is reached.
        var clearing = new SettlementClearingService(context, flags, null!, new SettlementLedgerCanonicalizer(), null!, new TestEnvironment());
        var cleared = await clearing.ClearPeriodAsync(PeriodStart, PeriodEnd);

        // 5% of the gross is settled at once; the other 95% stays on the pair's running account.
        Assert.Equal(1, cleared.BatchesAutoSettled);
        Assert.Equal(5_903_024L, cleared.TotalSettledMicroCents);
        var account = Assert.Single(await context.InterchangeAccounts.IgnoreQueryFilters().ToListAsync());
        Assert.Equal(5_903_024L, Math.Abs(account.NetBalanceMicroCents));
        Assert.Equal(IssBatchStatus.Settled, Assert.Single(await context.IssSettlementBatches.IgnoreQueryFilters().ToListAsync()).BatchStatus);
    }

    [Fact]
    public async Task Leg_spanning_two_periods_is_charged_only_in_the_period_where_it_starts()
    {
        var (context, layout, flags) = await OneLegAsync(PeriodEnd, PeriodEnd.AddDays(2));
        var accrual = new SettlementAccrualService(context, new SettlementTariffResolver(context), flags);

        var may = await accrual.AccrueForLayoutAsync(layout.Id, PeriodStart, PeriodEnd, "Modern");
        var june = await accrual.AccrueForLayoutAsync(layout.Id, PeriodEnd.AddDays(1), PeriodEnd.AddDays(30), "Modern");

        Assert.Equal(1, may.LineItemsCreated);
        Assert.Equal(0, june.LineItemsCreated);
    }
}
