/*
 * Drives one car through two Reposition moves with AssetTransferExecutor on an in-memory
 * TenantDbContext and checks its waybill status after each move. The car starts as a GroupMember
 * of the yard group. It moves yard to siding, then siding back to yard, and the test expects
 * InTransit after the first move and Delivered after the second. The MovementEventWriter receives
 * an IEventStore built by DispatchProxy over StateOrderTests.Quiet, together with the same
 * context.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Application.RailCommand.Groups;
using NorraTia.Application.Services.AssetTransfer;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects.RailCommand;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Moving cars between groups through AssetTransferExecutor and MovementEventWriter on the
/// device-side TenantDbContext (EF InMemory).
/// </summary>
public class AssetTransferExecutorTests
{
    [Fact]
    public async Task A_car_with_an_assigned_waybill_puts_it_in_transit_on_its_first_move_and_delivers_it_on_the_next()
    {
        var org = Guid.NewGuid();
        var (yard, siding, car) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        // The tenant is set on the context before any row is added or read, so seeding and both
        // moves run under org.
        context.SetTenantId(org);
        var waybill = Waybill.Create(org, Guid.NewGuid(), "WB-0001", Guid.NewGuid(), Guid.NewGuid(), "Coal");
        waybill.AssignCar(car);
        // The waybill gets its car before it is saved. The car's membership at position 1, facing
        // forward, makes the yard its starting group.
        context.AddRange(waybill, GroupMember.Create(org, yard, car, 1, facingForward: true));
        await context.SaveChangesAsync();
        var executor = new AssetTransferExecutor(context, new MovementEventWriter(DispatchProxy.Create<IEventStore, StateOrderTests.Quiet>(), context));

        await executor.ExecuteAsync(new ResolvedMovementIntent(MovementIntent.Reposition, [car], yard, siding, null, IntentResolutionSource.Manual), org, Guid.NewGuid(), default);
        // AsNoTracking reads the stored row instead of the tracked Waybill instance, so the assert
        // checks what the executor saved.
        Assert.Equal(WaybillStatus.InTransit, (await context.Waybills.AsNoTracking().SingleAsync()).Status);

        // This is the reverse move, from siding back to yard. The test expects this second move,
        // not the first, to deliver the waybill.
        await executor.ExecuteAsync(new ResolvedMovementIntent(MovementIntent.Reposition, [car], siding, yard, null, IntentResolutionSource.Manual), org, Guid.NewGuid(), default);
        Assert.Equal(WaybillStatus.Delivered, (await context.Waybills.AsNoTracking().SingleAsync()).Status);
    }
}
