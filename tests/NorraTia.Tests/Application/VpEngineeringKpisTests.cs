/*
 * Tests the VP Engineering dashboard query. Each run seeds a new InMemory database through an
 * InMemoryTenantContexts factory bound to the organization. It then reads the data through
 * GetVpEngineeringDashboardKpisQueryHandler and an EngineeringThresholdResolver, which share a
 * second context. The tests trace newest-score averaging, era site limits, capital program totals,
 * work window counts by state, and filtering by organization and layout.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.Application.Queries.RailCommand.Engineering;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Engineering;

namespace NorraTia.Tests.Application;

/// <summary>
/// The VP Engineering dashboard tiles, read through the handler and the threshold resolver on the
/// tenant database (EF InMemory).
/// </summary>
public class VpEngineeringKpisTests
{
    private sealed class FixedTenant(Guid tenantId) : ITenantService
    {
        public Guid? CurrentTenantId => tenantId;
        public Guid GetCurrentTenantId() => tenantId;
        public void SetCurrentTenant(Guid id) { }
        public void ClearCurrentTenant() { }
    }

    /// <summary>
    /// Each call names its database with a new Guid, so no two runs share rows. The seed saves once
    /// through its own context before the query runs, and the DTO is returned only after the result
    /// is asserted successful.
    /// </summary>
    private static async Task<VpEngineeringKpisDto> RunAsync(Guid organization, Action<TenantDbContext> seed, Guid layout = default)
    {
        var factory = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options, organization);
        using (var context = factory.CreateDbContext())
        {
            seed(context);
            await context.SaveChangesAsync();
        }
        using var read = factory.CreateDbContext();
        var result = await new GetVpEngineeringDashboardKpisQueryHandler(read, new FixedTenant(organization), new EngineeringThresholdResolver(read))
            .HandleAsync(new GetVpEngineeringDashboardKpisQuery { LayoutId = layout });
        Assert.True(result.IsSuccess);
        return result.Value!;
    }

    /// <summary>
    /// The threshold references era.Id before anything is saved, so the id is already set when the
    /// era is created.
    /// </summary>
    private static void AddEra(TenantDbContext context, string name, decimal siteSptPerMile)
    {
        var era = RailDefectEra.Create(name);
        context.RailDefectEras.Add(era);
        context.RailDefectThresholds.Add(RailDefectThreshold.Create(era.Id, EngineeringBandKind.Site, siteSptPerMile));
    }

    [Fact]
    public async Task Dashboard_averages_each_states_newest_tqi_counts_sites_over_the_default_eras_limit_and_sums_open_work()
    {
        var organization = Guid.NewGuid();
        var other = Guid.NewGuid();
        var layout = Guid.NewGuid();
        Guid gang1 = Guid.NewGuid(), gang2 = Guid.NewGuid();
        var start = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

        var kpis = await RunAsync(organization, context =>
        {
            // Only each state's newest score counts: NE 90 (not 80) and IA 70 average to 80. KS's
            // newest score is null, so KS drops out rather than falling back to 50, which makes
            // StateCount 2. The other organization's 10 is ignored.
            context.TqiScores.AddRange(
                StateTqiScore.Create(organization, "NE", start.AddMonths(-5), 80m),
                StateTqiScore.Create(organization, "NE", start.AddMonths(-2), 90m),
                StateTqiScore.Create(organization, "IA", start.AddMonths(-3), 70m),
                StateTqiScore.Create(organization, "KS", start.AddMonths(-5), 50m),
                StateTqiScore.Create(organization, "KS", start.AddMonths(-2), null),
                StateTqiScore.Create(other, "NE", start, 10m));

            // The default feet era's site limit is 2 flaws a mile; another era's lower limit must not apply.
            AddEra(context, RailDefectEra.DefaultEraNameForFeet(), 2m);
            AddEra(context, "Steam", 0.5m);
            // The last site belongs to the other organization and must be left out.
            context.RailroadSites.AddRange(
                RailroadSite.Create(organization, "NE", 10m, 100m, 3m),
                RailroadSite.Create(organization, "IA", 4m, 0m, 2m),
                RailroadSite.Create(organization, "KS", 7m, 50m, 1m),
                RailroadSite.Create(organization, "NE", 5m, 10m),
                RailroadSite.Create(other, "NE", 20m, 100m, 9m));

            // The two approved programs give a 1000 budget, since the second has none, and 250
            // spent, so the burn rate is 250 / 1000 = 0.25. The 5000 program, never approved or
            // progressed, adds nothing.
            var running = CapitalProgram.Create(organization, layout, "Relay main", default, start, start.AddMonths(6), 1000m);
            running.Approve();
            running.UpdateProgress(40, 250m);
            var unpriced = CapitalProgram.Create(organization, layout, "Ballast", default, start, start.AddMonths(2));
            unpriced.Approve();
            unpriced.UpdateProgress(10);
            context.CapitalPrograms.AddRange(running, unpriced,
                CapitalProgram.Create(organization, layout, "New yard", default, start, start.AddMonths(9), 5000m));

            // The windows cover each state: one approved, one started, one completed and two only
            // created. That yields one in maintenance, one authorized and two requested, and the
            // completed one is counted in none of these.
            var authorized = WorkWindow.Create(organization, layout, default, start, start.AddHours(4), gangId: gang2);
            authorized.Approve();
            var working = WorkWindow.Create(organization, layout, default, start, start.AddHours(4), gangId: gang1);
            working.Approve();
            working.Start();
            var done = WorkWindow.Create(organization, layout, default, start, start.AddHours(4), gangId: Guid.NewGuid());
            done.Approve();
            done.Start();
            done.Complete();
            context.WorkWindows.AddRange(authorized, working, done,
                WorkWindow.Create(organization, layout, default, start, start.AddHours(2), gangId: gang1),
                WorkWindow.Create(organization, layout, default, start, start.AddHours(2)));
        }, layout);

        Assert.Equal(80m, kpis.NetworkAvgTqi);
        Assert.Equal(80m, kpis.NetworkTqiEwma);
        Assert.Equal(2, kpis.StateCount);
        Assert.Equal(2, kpis.SitesOverSpt);
        Assert.Equal(10m, kpis.MilesAtTqiRisk);
        Assert.Equal(1000m, kpis.CapitalProgramBudgetTotal);
        Assert.Equal(250m, kpis.CapitalProgramSpentTotal);
        Assert.Equal(0.25m, kpis.CapitalProgramBurnRate);
        // ActiveGangs is 2 because gang1 appears in two windows but counts once, alongside gang2.
        // The completed window's gang and the window with no gang add none.
        Assert.Equal((1, 1, 2, 2), (kpis.InMaintenanceWindows, kpis.AuthorizedMaintenanceWindows, kpis.RequestedMaintenanceWindows, kpis.ActiveGangs));
    }

    [Fact]
    public async Task Without_the_default_era_no_site_is_over_its_limit_and_empty_figures_stay_null()
    {
        var organization = Guid.NewGuid();

        // Only the Steam era exists, so the site is measured against no limit and SitesOverSpt
        // stays 0.
        var kpis = await RunAsync(organization, context =>
        {
            AddEra(context, "Steam", 0.5m);
            context.RailroadSites.Add(RailroadSite.Create(organization, "NE", 10m, 100m, 3m));
            context.TqiScores.Add(StateTqiScore.Create(organization, "NE", DateTime.UtcNow, null));
        });

        Assert.Equal(0, kpis.SitesOverSpt);
        Assert.Equal(0m, kpis.MilesAtTqiRisk);
        // With only a null score the averages stay null rather than zero, and with no programs the
        // burn rate is null instead of a division by a zero budget.
        Assert.Null(kpis.NetworkAvgTqi);
        Assert.Null(kpis.NetworkTqiEwma);
        Assert.Equal(0, kpis.StateCount);
        Assert.Null(kpis.CapitalProgramBurnRate);
    }

    [Fact]
    public async Task A_request_for_one_layout_counts_only_that_layouts_programs_and_work_windows()
    {
        var organization = Guid.NewGuid();
        Guid layout = Guid.NewGuid(), otherLayout = Guid.NewGuid();
        var start = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

        // Each layout gets one program and one created window, and only the requested layout's
        // 1000 budget and single window are counted.
        var kpis = await RunAsync(organization, context =>
        {
            var ours = CapitalProgram.Create(organization, layout, "Relay main", default, start, start.AddMonths(6), 1000m);
            ours.Approve();
            ours.UpdateProgress(10);
            var theirs = CapitalProgram.Create(organization, otherLayout, "New yard", default, start, start.AddMonths(6), 5000m);
            theirs.Approve();
            theirs.UpdateProgress(10);
            context.CapitalPrograms.AddRange(ours, theirs);
            context.WorkWindows.AddRange(
                WorkWindow.Create(organization, layout, default, start, start.AddHours(2)),
                WorkWindow.Create(organization, otherLayout, default, start, start.AddHours(2)));
        }, layout);

        Assert.Equal(1000m, kpis.CapitalProgramBudgetTotal);
        Assert.Equal(1, kpis.RequestedMaintenanceWindows);
    }
}
