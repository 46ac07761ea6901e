/*
 * Sends emergency stops through EmergencyStopCommandHandler for a DCC diesel with address "1234".
 * The hub is a DispatchProxy of ILayoutHubClient over RecordingHub. The test stops the locomotive
 * by id, then stops all locomotives by leaving RollingStockId unset, and expects one locomotive
 * affected. The hub must have received the address 1234 once for each stop.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Throttle;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Emergency stops through EmergencyStopCommandHandler on the device-side TenantDbContext (EF InMemory),
/// with a hub that records the addresses it is sent.
/// </summary>
public class EmergencyStopCommandTests
{
    [Fact]
    public async Task The_hub_is_sent_the_locomotive_dcc_address_for_a_single_stop_and_for_a_stop_of_all()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var gp9 = RollingStock.Create(org, "GN", "Great Northern", RollingStockType.DieselLocomotive, "HO");
        // The address is stored as the string "1234". The hub is expected to receive it as the int
        // 1234.
        gp9.UpdateOperationalDetails(null, null, hasSound: false, hasDcc: true, dccAddress: "1234");
        context.RollingStocks.Add(gp9);
        await context.SaveChangesAsync();
        var hub = DispatchProxy.Create<ILayoutHubClient, RecordingHub>();
        var handler = new EmergencyStopCommandHandler(context, hub, NullLogger<EmergencyStopCommandHandler>.Instance);

        Assert.True((await handler.HandleAsync(new EmergencyStopCommand { OrganizationId = org, RollingStockId = gp9.Id })).Success);
        Assert.Equal(1, (await handler.HandleAsync(new EmergencyStopCommand { OrganizationId = org })).LocomotivesAffected);

        // DispatchProxy.Create returns the interface type, so the cast goes through object to
        // reach the RecordingHub instance.
        Assert.Equal([1234, 1234], ((RecordingHub)(object)hub).StoppedAddresses);
    }

    /// <summary>
    /// Records the int first argument of each EmergencyStopCommandSent call, in call order.
    /// </summary>
    public class RecordingHub : DispatchProxy
    {
        public List<int> StoppedAddresses { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name == nameof(ILayoutHubClient.EmergencyStopCommandSent))
                StoppedAddresses.Add((int)args![0]!);
            // Every intercepted method gets a completed Task, whatever its name.
            return Task.CompletedTask;
        }
    }
}
