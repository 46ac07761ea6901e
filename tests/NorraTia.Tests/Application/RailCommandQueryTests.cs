using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.Queries.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Queries/RailCommand handlers the role screens dispatch, run on TenantDbContext (EF InMemory).
/// </summary>
public class RailCommandQueryTests
{
    private static (TenantDbContext Context, TenantService Tenant) NewContext(Guid organization)
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        var context = new TenantDbContext(options);
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(organization);
        return (context, tenant);
    }

    [Fact]
    public async Task Family_swap_flags_os_sensor_bindings_for_rebinding_and_same_letter_as_no_impact()
    {
        var organization = Guid.NewGuid();
        var layout = Guid.NewGuid();
        var (context, tenant) = NewContext(organization);
        using var _ = context;
        context.HardwareDriverLetters.AddRange(
            HardwareDriverLetter.Create("Trix28AFMC", 'A', "28AFMC", false, 1),
            HardwareDriverLetter.Create("TrixUnihub", 'B', "Unihub", false, 2),
            HardwareDriverLetter.Create("Trix28AFMCv2", 'A', "28AFMC v2", false, 3));
        var slot = LayoutHardwareConnection.CreateEmptySlot(organization, layout, 1);
        slot.PopulateSlot("Trix28AFMC", "COM3", "Main", false, false, true, true, false, false, false, true, false, 0, null, "test");
        context.LayoutHardwareConnections.Add(slot);
        context.HardwareBindings.AddRange(
            HardwareBinding.Create(layout, organization, slot.Id, 12, HardwareBindingTarget.SensorOs, Guid.NewGuid()),
            HardwareBinding.Create(layout, organization, slot.Id, 3, HardwareBindingTarget.TurnoutSwitch, Guid.NewGuid()));
        await context.SaveChangesAsync();
        var handler = new ComputeFamilySwapImpactQueryHandler(context, tenant);

        var cross = await handler.HandleAsync(new ComputeFamilySwapImpactQuery { LayoutId = layout, SlotNumber = 1, ProposedDriverType = "TrixUnihub" });
        var same = await handler.HandleAsync(new ComputeFamilySwapImpactQuery { LayoutId = layout, SlotNumber = 1, ProposedDriverType = "Trix28AFMCv2" });

        Assert.True(cross.IsCrossFamilySwap);
        Assert.Equal(FamilySwapImpactBand.Red, cross.ImpactBand);
        Assert.Equal(1, cross.NeedsRebindingCount);
        var turnout = Assert.Single(cross.ImpactedBindings, b => b.Survives);
        Assert.Equal(("A1T3", "B1T3"), (turnout.CurrentAddress, turnout.ProposedAddress));
        Assert.False(same.IsCrossFamilySwap);
        Assert.Equal(FamilySwapImpactBand.Green, same.ImpactBand);
        Assert.Empty(same.ImpactedBindings);
    }

    [Fact]
    public async Task Fleet_health_counts_a_unit_bad_ordered_only_while_its_bad_order_is_open()
    {
        var organization = Guid.NewGuid();
        var (context, tenant) = NewContext(organization);
        using var _ = context;
        var open = RollingStock.Create(organization, "ATSF", "Santa Fe", RollingStockType.FreightCar, "HO");
        var repaired = RollingStock.Create(organization, "ATSF", "Santa Fe", RollingStockType.FreightCar, "HO");
        var clean = RollingStock.Create(organization, "ATSF", "Santa Fe", RollingStockType.FreightCar, "HO");
        context.RollingStocks.AddRange(open, repaired, clean);
        var closed = BadOrder.Create(organization, repaired.Id, BadOrderCategory.Other, "flat wheel");
        closed.Cancel();
        context.BadOrders.AddRange(BadOrder.Create(organization, open.Id, BadOrderCategory.Other, "broken knuckle"), closed);
        await context.SaveChangesAsync();

        var result = await new GetFleetHealthQueryHandler(context, tenant).HandleAsync(new GetFleetHealthQuery());

        var model = Assert.Single(result.Value!);
        Assert.Equal((3, 1, 2, 67), (model.UnitCount, model.BadOrderedCount, model.AvailableCount, model.AvailabilityPct));
    }

    [Fact]
    public async Task Recipe_lines_pointing_at_deleted_or_foreign_freight_types_are_reported()
    {
        var organization = Guid.NewGuid();
        var layout = Guid.NewGuid();
        var (context, tenant) = NewContext(organization);
        using var _ = context;
        var global = FreightType.Create(null, "Coal");
        var foreign = FreightType.Create(Guid.NewGuid(), "Coke");
        context.FreightTypes.AddRange(global, foreign);
        var chain = ManufacturingChain.Create(organization, layout, Guid.NewGuid(), "Coke ovens");
        var gone = Guid.NewGuid();
        chain.SetRecipe($"[{{\"freightTypeId\":\"{global.Id}\",\"quantity\":2}}]",
            $"[{{\"freightTypeId\":\"{foreign.Id}\",\"quantity\":1}}]", $"[{{\"freightTypeId\":\"{gone}\",\"quantity\":1}}]");
        context.ManufacturingChains.Add(chain);
        await context.SaveChangesAsync();

        var findings = await new ValidateRecipeFreightTypeReferencesQueryHandler(context, tenant)
            .HandleAsync(new ValidateRecipeFreightTypeReferencesQuery { LayoutId = layout });

        Assert.Equal(new[] { ("Outputs", foreign.Id), ("Byproducts", gone) }, findings.Select(f => (f.List, f.FreightTypeId)));
    }
}
