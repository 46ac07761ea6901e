/*
 * Checks that server-side changes reach SignalR groups through hub context wrappers.
 * RecordingHub.Create returns a hub together with the list that records each group, method and
 * arguments sent. The first test saves a turnout and a sensor, runs the throw and sensor commands
 * with PanelHubNotifier, and checks the stored state and the order of sends. The second test seeds
 * an active and an unstarted ops session and runs the clock broadcast hosted service briefly. It
 * then checks which group the ticks went to.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.PanelPro;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using OperationsClockService = NorraTia.Infrastructure.Services.Simulation.OperationsClockService;
using OpsSessionClockBroadcastService = NorraTia.Infrastructure.Services.Simulation.OpsSessionClockBroadcastService;
using NorraTia.Infrastructure.SignalR;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The panel commands and the ops-session clock pushing through SignalR's hub context
/// (PanelHubNotifier, OpsSessionBroadcastService) to the groups their clients join.
/// </summary>
public class HubBroadcastTests
{
    [Fact]
    public async Task Panel_commands_save_the_change_then_tell_the_layouts_group()
    {
        var organization = Guid.NewGuid();
        var layoutId = Guid.NewGuid();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        // TenantService over the same context sets the current tenant that both command handlers
        // receive.
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(organization);
        var turnout = LayoutTurnout.Create(layoutId, organization, "East Yard 3", "Manual", 0m, 0m);
        // The turnout starts Thrown, so the Toggle request is expected to leave it Closed.
        turnout.SetState("Thrown");
        var sensor = LayoutSensor.Create(layoutId, organization, "LS12");
        context.LayoutTurnouts.Add(turnout);
        context.LayoutSensors.Add(sensor);
        await context.SaveChangesAsync();
        var (hub, sent) = RecordingHub.Create();
        var notifier = new PanelHubNotifier<RecordingHub>(hub);

        var thrown = await new ThrowTurnoutCommandHandler(context, tenant, notifier, NullLogger<ThrowTurnoutCommandHandler>.Instance)
            .HandleAsync(new ThrowTurnoutCommand { TurnoutId = turnout.Id, LayoutId = layoutId, TargetState = "Toggle" });
        var sensed = await new SetSensorStateCommandHandler(context, tenant, notifier, NullLogger<SetSensorStateCommandHandler>.Instance)
            .HandleAsync(new SetSensorStateCommand { SensorId = sensor.Id, State = "Active" });

        Assert.True(thrown.Success);
        Assert.True(sensed.Success);
        // Reading the turnout back from the context confirms that the new state was saved, not
        // only broadcast.
        Assert.Equal("Closed", (await context.LayoutTurnouts.SingleAsync()).CurrentState);
        // Collection checks order as well as content. The turnout message comes before the sensor
        // message, matching the order the commands ran, and both go to the layout id's string as
        // the group.
        Assert.Collection(sent,
            s =>
            {
                Assert.Equal((layoutId.ToString(), "TurnoutStateChanged"), (s.Group, s.Method));
                Assert.Equal([turnout.Id, "Closed", false], s.Args);
            },
            s =>
            {
                Assert.Equal((layoutId.ToString(), "SensorStateChanged"), (s.Group, s.Method));
                // SetSensorStateCommand carries no layout id, yet the group is the layout id, so
                // the handler takes the layout from the stored sensor.
                Assert.Equal([sensor.Id, "Active"], s.Args);
            });
    }

    [Fact]
    public async Task The_clock_service_ticks_each_active_ops_session_group()
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        var factory = new InMemoryTenantContexts(options);
        OpsSession active, configuring;
        using (var context = factory.CreateDbContext())
        {
            var organization = LocalOperatorCurrentUserService.DevOrganizationId;
            active = OpsSession.Create(organization, Guid.NewGuid(), Guid.NewGuid(), "Tuesday night", "1950s");
            // Only this session is started. The "Dry run" session stays unstarted, and no send is
            // expected to its group.
            active.Start();
            configuring = OpsSession.Create(organization, Guid.NewGuid(), Guid.NewGuid(), "Dry run", null);
            context.OpsSessions.AddRange(active, configuring);
            await context.SaveChangesAsync();
        }
        var (hub, sent) = RecordingHub.Create();
        // A throwaway provider holds the broadcast service as a singleton. The clock service
        // receives only the scope factory and resolves the broadcaster from it.
        var scopes = new ServiceCollection()
            .AddSingleton<IOpsSessionBroadcastService>(new OpsSessionBroadcastService<RecordingHub>(hub))
            .BuildServiceProvider().GetRequiredService<IServiceScopeFactory>();
        var clock = new OperationsClockService();
        var service = new OpsSessionClockBroadcastService(factory, scopes, clock, NullLogger<OpsSessionClockBroadcastService>.Instance);

        await service.StartAsync(CancellationToken.None);
        // Polls up to 50 times at 100 ms, about five seconds in total, stopping at the first
        // recorded send.
        for (var i = 0; i < 50 && sent.Count == 0; i++) await Task.Delay(100);
        await service.StopAsync(CancellationToken.None);

        // If nothing arrived within the wait, this index throws and the test fails.
        var tick = sent[0];
        Assert.All(sent, s => Assert.Equal(active.Id.ToString(), s.Group));
        Assert.Equal("ClockTick", tick.Method);
        var dto = Assert.IsType<ClockTickDto>(Assert.Single(tick.Args));
        // The tick's speed multiplier must equal the clock service's ClockRatio.
        Assert.Equal(clock.ClockRatio, dto.SpeedMultiplier);
    }
}
