using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Waybills;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// A waybill is written between two industries of a layout; its commodity is checked against the
/// catalog's era window for the layout's era (a warning, the waybill is still created).
/// </summary>
public class CreateWaybillCommandTests
{
    /// <summary>
    /// The tenant is pinned to the operator organization; Set and Clear do nothing, so the handler
    /// can't switch tenant.
    /// </summary>
    private sealed class FixedTenant(Guid tenantId) : ITenantService
    {
        public Guid? CurrentTenantId => tenantId;
        public Guid GetCurrentTenantId() => tenantId;
        public void SetCurrentTenant(Guid id) { }
        public void ClearCurrentTenant() { }
    }

    /// <summary>
    /// Builds a layout of the given era with a mine and an ice house, plus catalog windows for Ice
    /// and Coal.
    /// </summary>
    private static async Task<(TenantDbContext Context, CreateWaybillCommand Command)> LayoutOfEra(RailroadEra era)
    {
        var context = new InMemoryTenantContexts(
            new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options).CreateDbContext();
        var org = LocalOperatorCurrentUserService.DevOrganizationId;
        var layout = Layout.Create(org, "Valley Sub", "HO", LayoutStatus.Operational, primaryEra: era);
        var mine = LayoutIndustry.Create(layout.Id, org, "Bluff Mine", "Mine");
        var plant = LayoutIndustry.Create(layout.Id, org, "River Ice House", "Warehouse");
        // Ice is bounded EarlySteam to Transition; Coal gives only a start era, so it stays valid
        // into Modern.
        context.AddRange(layout, mine, plant,
            CommodityEraValidity.Create("Ice", RailroadEra.EarlySteam, RailroadEra.Transition, "Mechanical refrigeration ended the ice trade"),
            CommodityEraValidity.Create("Coal", RailroadEra.EarlySteam));
        await context.SaveChangesAsync();
        return (context, new CreateWaybillCommand { LayoutId = layout.Id, OriginIndustryId = mine.Id, DestinationIndustryId = plant.Id });
    }

    private static CreateWaybillCommandHandler Handler(TenantDbContext context) =>
        new(context, new FixedTenant(LocalOperatorCurrentUserService.DevOrganizationId), new LocalOperatorCurrentUserService(),
            new CommodityEraValidator(context), NullLogger<CreateWaybillCommandHandler>.Instance);

    [Fact]
    public async Task A_commodity_outside_the_layouts_era_is_written_with_an_era_warning()
    {
        var (context, command) = await LayoutOfEra(RailroadEra.Modern);
        using var _ = context;
        // Padded lower case: it still matches the catalog's "Ice", and the warning quotes it
        // trimmed as 'ice'.
        command.Commodity = " ice ";

        var result = await Handler(context).HandleAsync(command);

        // An era mismatch is a warning only; the command still succeeds.
        Assert.True(result.Success, result.ErrorMessage);
        var warning = Assert.Single(result.Warnings);
        Assert.Contains("'ice'", warning);
        Assert.Contains("EarlySteam to Transition", warning);
        // The waybill is stored despite the warning, and its Id is the one returned.
        Assert.Equal(result.Id, (await context.Waybills.SingleAsync()).Id);
    }

    [Fact]
    public async Task A_commodity_in_its_window_or_unknown_to_the_catalog_passes_without_warning()
    {
        var (context, command) = await LayoutOfEra(RailroadEra.Modern);
        using var _ = context;
        var handler = Handler(context);

        // The same command is sent twice with the same industries; both must succeed.
        command.Commodity = "Coal";
        var open = await handler.HandleAsync(command);
        // A commodity the catalog doesn't list gets no warning at all.
        command.Commodity = "Wind turbine blades";
        var unknown = await handler.HandleAsync(command);

        Assert.True(open.Success && unknown.Success);
        Assert.Empty(open.Warnings);
        Assert.Empty(unknown.Warnings);
    }
}
