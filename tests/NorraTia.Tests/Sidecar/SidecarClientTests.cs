/*
 * Runs the desktop's sidecar HTTP clients against a SidecarStandIn host started in-process on a
 * loopback port that the OS picks. Each test starts its own host and points one HttpClient at the
 * host's first bound URL. It then builds the token provider and the command, event, throttle or
 * telemetry clients on that client, so they all share its base address. Calls run in sequence, and
 * later reads check the state that earlier calls left in the host. The health test also needs an
 * address where nothing listens, which it gets by opening and closing a listener.
 */
using Microsoft.AspNetCore.Builder;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Desktop.Hosting.Pairing;
using NorraTia.App.Services;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Tests.Sidecar;

/// <summary>The desktop's sidecar clients against the stand-in engine (stubs/Sidecar) on a free loopback port.</summary>
public class SidecarClientTests
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, so after StartAsync the bound address is in app.Urls,
    /// and callers read it with Urls.First(). Extra arguments are appended after the defaults,
    /// which is how a test passes settings such as the layout id or the pairing code.
    /// </summary>
    private static async Task<WebApplication> StartStandInAsync(params string[] args)
    {
        var app = SidecarStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task A_turnout_command_is_acknowledged_and_its_position_confirmed_through_the_event_poll()
    {
        var layoutId = Guid.NewGuid();
        // The layout id handed to the host is expected back on the emitted event.
        await using var app = await StartStandInAsync("--LayoutId", layoutId.ToString());
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        using var tokens = new SidecarTokenProvider(http);
        var commands = new SidecarCommandClient(http, tokens);
        var events = new SidecarEventClient(http, tokens);
        var node = Guid.NewGuid();

        var ack = await commands.SendTurnoutAsync(node, "Reverse");
        // Polls from sequence 0 with 1000 as the second argument after the command has been
        // acknowledged. The test expects exactly one event, no gap, and NextSince equal to that
        // event's Seq.
        var batch = await events.PollAsync(0, 1000);

        Assert.True(ack.Accepted);
        Assert.NotNull(batch);
        Assert.False(batch.Gap);
        var evt = Assert.Single(batch.Events);
        Assert.Equal(("turnout_position_delta", layoutId, node, "Reverse", true), (evt.Kind, evt.LayoutId, evt.NodeId, evt.Position, evt.Confirmed));
        Assert.Equal(evt.Seq, batch.NextSince);
    }

    [Fact]
    public async Task Commands_are_refused_unpaired_until_the_credential_carries_the_sidecars_pairing_code()
    {
        await using var app = await StartStandInAsync("--PairingCode", "482913");
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        // The same credential object goes to the token provider and is changed later. The test
        // relies on later requests reading its current PairingCode without the clients being
        // rebuilt.
        var credential = new SidecarPairingCredential { PairingCode = "000000" };
        using var tokens = new SidecarTokenProvider(http, credential);
        var commands = new SidecarCommandClient(http, tokens);

        // The first call carries a code that does not match the host's "482913", so it is expected
        // to be refused with reason "ue5_offline_or_unpaired". The second call comes after the
        // code is set to match, and it is expected to be accepted and to echo virtual address 3.
        var refused = await commands.SendThrottleAsync(3, 40, forward: true);
        credential.PairingCode = "482913";
        var accepted = await commands.SendThrottleAsync(3, 40, forward: true);

        Assert.Equal((false, "ue5_offline_or_unpaired"), (refused.Accepted, refused.Reason));
        Assert.Equal((true, 3), (accepted.Accepted, accepted.VirtualAddress));
    }

    [Fact]
    public async Task A_consist_from_the_seed_is_assigned_read_on_the_board_with_its_train_and_released()
    {
        await using var app = await StartStandInAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        using var tokens = new SidecarTokenProvider(http);
        var throttles = new SidecarThrottleService(http, tokens);
        var board = new ThrottleAssignmentBoardSource(throttles);
        // A fresh host offers three consists, and the first of them is assigned below to virtual
        // address 12 as "Cab A".
        var offered = (await throttles.GetBoardAsync())!.Consists;

        var assigned = await throttles.AssignAsync(new AssignThrottleRequest(12, offered[0].ConsistId, offered[0].TrainName, "Cab A"));
        var afterAssign = await throttles.GetBoardAsync();
        // The board source reads through the same throttle service, and it is read between assign
        // and release so it sees exactly one binding.
        var bindings = await board.GetBindingsAsync();
        var released = await throttles.ReleaseAsync(12);
        var afterRelease = await throttles.GetBoardAsync();

        // After the assignment, the assigned consist must leave the offer, and its binding must
        // carry train "Coal Drag", lead DCC address 3 and a non-empty train id. After the release,
        // the assignments must be empty and all three consists offered again.
        Assert.Equal(3, offered.Count);
        Assert.True(assigned.Accepted);
        Assert.DoesNotContain(afterAssign!.Consists, c => c.ConsistId == offered[0].ConsistId);
        var binding = Assert.Single(bindings!);
        Assert.Equal((12, offered[0].ConsistId, "Coal Drag", 3), (binding.VirtualAddress, binding.ConsistId, binding.TrainName, binding.LeadDccAddress));
        Assert.NotEqual(Guid.Empty, binding.TrainId);
        Assert.True(released);
        Assert.Empty(afterRelease!.Assignments);
        Assert.Equal(3, afterRelease.Consists.Count);
    }

    [Fact]
    public async Task Emergency_stop_all_is_acknowledged_and_the_telemetry_shows_the_running_throttle_stopped()
    {
        await using var app = await StartStandInAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        using var tokens = new SidecarTokenProvider(http);
        var commands = new SidecarCommandClient(http, tokens);

        // A throttle is set running first, at address 3 with speed 80 forward, so that the stop
        // has something to act on.
        await commands.SendThrottleAsync(3, 80, forward: true);
        var ack = await commands.SendEmergencyStopAllAsync();
        // Telemetry is read after the stop is acknowledged. It must show one throttle with id "3",
        // speed step 0, EMERGENCY mode and the emergency flag set.
        var throttles = await new SidecarHardwareTelemetryService(http).GetThrottlesAsync();

        Assert.True(ack.Accepted);
        var throttle = Assert.Single(throttles);
        Assert.Equal(("3", 0, EOperatingMode.EMERGENCY, true), (throttle.ThrottleId, throttle.SpeedStep, throttle.Mode, throttle.EmergencyStopActive));
    }

    [Fact]
    public async Task Sidecar_health_is_online_while_the_engine_answers_and_offline_when_nothing_listens()
    {
        await using var app = await StartStandInAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        // Starting a listener on port 0 and reading its endpoint yields a real loopback address.
        // Stopping the listener before any request leaves that address with nothing listening, so
        // deadHttp reaches no server.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        using var deadHttp = new HttpClient { BaseAddress = new Uri($"http://{closed.LocalEndpoint}/") };
        closed.Stop();
        await using var health = new SidecarHealth(new SidecarHardwareTelemetryService(http));
        await using var deadHealth = new SidecarHealth(new SidecarHardwareTelemetryService(deadHttp));

        // Each value is the first sample after that health object leaves Unknown. The offline one
        // must be a real sample that reports both the command station and the hardware as down,
        // not Unknown.
        var online = await FirstSampleAsync(health);
        var offline = await FirstSampleAsync(deadHealth);

        Assert.True(online.IsHealthy);
        Assert.NotEqual(SidecarHealthSnapshot.Unknown, offline);
        Assert.Equal((false, false), (offline.CommandStationOnline, offline.HardwareReady));
    }

    /// <summary>
    /// Checks every 20 ms, up to 500 times (about 10 seconds), until GetCurrent differs from
    /// Unknown. If the limit is reached it returns whatever is current, which may still be Unknown,
    /// and the caller's assertions then fail.
    /// </summary>
    private static async Task<SidecarHealthSnapshot> FirstSampleAsync(SidecarHealth health)
    {
        for (var i = 0; i < 500 && health.GetCurrent() == SidecarHealthSnapshot.Unknown; i++)
            await Task.Delay(20);
        return health.GetCurrent();
    }
}
