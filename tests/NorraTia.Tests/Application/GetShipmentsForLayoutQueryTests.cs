/*
 * Checks that GetShipmentsForLayoutQueryHandler, given only a layout id and no tenant id, returns
 * the current tenant's shipments of that layout and not another tenant's shipment on the same
 * layout.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Queries.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Shipments of one layout through GetShipmentsForLayoutQueryHandler on the device-side
/// TenantDbContext (EF InMemory).
/// </summary>
public class GetShipmentsForLayoutQueryTests
{
    [Fact]
    public async Task Without_a_TenantId_only_the_current_tenants_shipments_of_the_layout_come_back()
    {
        var (own, other, layout) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var options = InMemoryTenantContexts.NewDatabase();
        using var context = new TenantDbContext(options);
        var tenant = new TenantService(context);
        // The handler receives this TenantService with own as the current tenant; the two
        // shipments share the layout and differ only in tenant, commodity and amount, so the
        // tenant is what must exclude the other one.
        tenant.SetCurrentTenant(own);
        var ours = ShipmentLedger.Create(own, own, "GRAIN", 1000m, 0L, new[] { own }, new[] { layout });
        context.ShipmentLedger.AddRange(ours, ShipmentLedger.Create(other, other, "COAL", 2000m, 0L, new[] { other }, new[] { layout }));
        await context.SaveChangesAsync();
        var handler = new GetShipmentsForLayoutQueryHandler(context, tenant);

        var result = await handler.HandleAsync(new GetShipmentsForLayoutQuery { LayoutId = layout });

        Assert.True(result.IsSuccess);
        Assert.Equal(ours.Id, Assert.Single(result.Value!).Id);
    }
}
