/*
 * Checks that an update carrying only condition and notes does not reset a rolling stock item's
 * stored default post-sale action. The boxcar is saved through one context, the handler runs on a
 * second and the result is read through a third, so the assert sees the database rather than
 * tracked objects. The handler gets a real UnitOfWork, TenantService, validator and AutoMapper
 * maps, plus Quiet proxies for the remaining services.
 */
using System.Reflection;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.RollingStock;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Partial updates of a rolling stock item through UpdateRollingStockCommandHandler on the device-side
/// TenantDbContext (EF InMemory).
/// </summary>
public class UpdateRollingStockCommandTests
{
    [Fact]
    public async Task An_update_that_changes_only_condition_and_notes_keeps_the_stored_default_post_sale_action()
    {
        var database = InMemoryTenantContexts.NewDatabase();
        var org = Guid.NewGuid();
        var boxcar = RollingStock.Create(org, "GN", "Great Northern", RollingStockType.FreightCar, "HO");
        boxcar.SetDefaultPostSaleAction(PostSaleAction.TransferToBuyer);
        using (var seed = new TenantDbContext(database))
        {
            seed.SetTenantId(org);
            seed.RollingStocks.Add(boxcar);
            await seed.SaveChangesAsync();
        }
        using var context = new TenantDbContext(database);
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(org);
        // The maps come from every profile in the handler's assembly, so the properties the
        // command leaves unset pass through those same maps.
        var mapper = new ServiceCollection().AddLogging().AddAutoMapper(cfg => cfg.AddMaps(typeof(UpdateRollingStockCommandHandler).Assembly))
            .BuildServiceProvider().GetRequiredService<IMapper>();
        var handler = new UpdateRollingStockCommandHandler(new UnitOfWork(context), mapper, new UpdateRollingStockValidator(), tenant,
            DispatchProxy.Create<ICurrentUserService, StateOrderTests.Quiet>(), DispatchProxy.Create<IActivityLogService, StateOrderTests.Quiet>(),
            NullLogger<UpdateRollingStockCommandHandler>.Instance, DispatchProxy.Create<IPhysicsPrecomputeService, StateOrderTests.Quiet>());

        // The command sets no post-sale action, so the stored TransferToBuyer must survive the
        // mapping and the save.
        var result = await handler.HandleAsync(new UpdateRollingStockCommand { Id = boxcar.Id, Condition = ItemCondition.Excellent, Notes = "Weathered roof" });

        Assert.True(result.IsSuccess, result.Error);
        using var check = new TenantDbContext(database);
        check.SetTenantId(org);
        var stored = await check.RollingStocks.SingleAsync();
        Assert.Equal(("Weathered roof", PostSaleAction.TransferToBuyer), (stored.Notes, stored.DefaultPostSaleAction));
    }
}
