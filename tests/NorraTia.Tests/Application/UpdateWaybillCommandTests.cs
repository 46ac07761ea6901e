/*
 * Checks that editing a waybill's commodity and priority through UpdateWaybillCommandHandler
 * stores both. The tenant comes from a Fake<ITenantService> whose every member returns the
 * organization id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Waybills;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Application;

/// <summary>
/// Editing a pending waybill through UpdateWaybillCommandHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class UpdateWaybillCommandTests
{
    [Fact]
    public async Task A_new_commodity_and_priority_are_stored_on_a_pending_waybill()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        // The waybill is created with Coal and Manifest priority, so both asserted values must
        // come from the update.
        var waybill = Waybill.Create(org, Guid.NewGuid(), "WB-0001", Guid.NewGuid(), Guid.NewGuid(), "Coal", WaybillPriority.Manifest);
        context.Add(waybill);
        await context.SaveChangesAsync();
        var handler = new UpdateWaybillCommandHandler(context, Fake<ITenantService>.With((_, _) => org), NullLogger<UpdateWaybillCommandHandler>.Instance);

        // TripCount is sent as 1 alongside the two changed fields.
        var result = await handler.HandleAsync(new UpdateWaybillCommand
        {
            Id = waybill.Id, Commodity = "Lumber", Priority = WaybillPriority.Express, TripCount = 1,
        });

        Assert.True(result.Success, result.ErrorMessage);
        // AsNoTracking reads the saved row, not the waybill the context tracks.
        var stored = await context.Waybills.AsNoTracking().SingleAsync();
        Assert.Equal(("Lumber", WaybillPriority.Express), (stored.Commodity, stored.Priority));
    }
}
