/*
 * Drives the desktop app's view models end to end. InitializeAsync starts the backend and sidecar
 * hosts on free local ports, seeds an in-memory device database, composes the app's services with
 * that database and a temp-directory token store, signs in and selects the seeded layout. Each
 * test then reaches a console either through RootViewModel and the main menu, or by resolving or
 * building a view model straight from the provider. Updates from the hosts arrive asynchronously,
 * so tests await Ready or LastRefresh, or poll. DisposeAsync tears the hosts down and deletes the
 * directory.
 */
using System.Text.Json.Nodes;
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Desktop.Engine;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.App.ViewModels;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Sidecar;

/// <summary>
/// The operate consoles as the program composes them (AddDesktopApplication + AddAppShell), signed in on the
/// backend stand-in (its default seed plus a second layout) and joined to the sidecar stand-in (its default seed),
/// whose events name a physical layout of the device-side database (EF InMemory) with one block and a running session.
/// </summary>
public sealed class OperateConsoleTests : IAsyncLifetime
{
    /// <summary>
    /// The tests use these as the backend's seeded layout and panel ids and expect the seed file to
    /// contain them.
    /// </summary>
    private static readonly Guid SeededLayoutId = Guid.Parse("cdf8f774-7323-4eea-954f-11d69d9f2847");
    private static readonly Guid SeededPanelId = Guid.Parse("5ed23572-a3bd-45ae-bfaf-ee9b737ba6d0");
    /// <summary>
    /// Id of the layout that InitializeAsync appends to the backend seed, so that two layouts are
    /// available for sessions.
    /// </summary>
    private static readonly Guid SecondLayoutId = Guid.Parse("0b9e2c61-5f7d-4a38-9c15-d2e8a4f60b71");
    /// <summary>
    /// Holds the edited seed file and the token store for this test instance; DisposeAsync deletes
    /// it.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("norratia-console-").FullName;
    private WebApplication _backend = null!;
    private WebApplication _sidecar = null!;
    private ServiceProvider _provider = null!;
    private Layout _deviceLayout = null!;
    private LayoutGraphNode _block = null!;
    private SwitchboardCell _blockCell = null!;

    public async Task InitializeAsync()
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        // Appends a second layout to a copy of the default seed. The copy is written into the temp
        // directory, so the file in the output folder is left as it is.
        seed["layouts"]!.AsArray().Add(new JsonObject { ["id"] = SecondLayoutId, ["name"] = "Harbor Branch", ["scale"] = "HO" });
        File.WriteAllText(Path.Combine(_directory, "seed.json"), seed.ToJsonString());
        // Port 0 lets the OS pick a free port. The real address is read from Urls after StartAsync
        // has run.
        _backend = BackendStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--Seed", Path.Combine(_directory, "seed.json")]);
        var contexts = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        // The device database is seeded first because the sidecar is given the device layout's id
        // when it is created.
        await SeedDeviceAsync(contexts);
        _sidecar = SidecarStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--LayoutId", _deviceLayout.Id.ToString()]);
        await _backend.StartAsync();
        await _sidecar.StartAsync();
        // The sidecar's host:port becomes the join configuration that the desktop services connect
        // to.
        Assert.True(JoinSidecarConfig.TryParseHostPort(new Uri(_sidecar.Urls.First()).Authority, out var join));
        var services = new ServiceCollection().AddDesktopApplication(new ConfigurationBuilder().Build(), join).AddAppShell();
        // These registrations come after the app's own, so they are the ones resolved. Tokens
        // therefore go to the temp directory, and the tenant database is the seeded in-memory one.
        services.AddSingleton<ITokenStore>(new EncryptedFileTokenStore(_directory));
        services.AddSingleton<IDbContextFactory<TenantDbContext>>(contexts);
        _provider = services.BuildServiceProvider();
        // Signs in against the backend, then makes the seeded layout current by id and name.
        await _provider.GetRequiredService<BackendClient>().SignInAsync(_backend.Urls.First(), "operator@norratia.test", "railroad");
        _provider.GetRequiredService<ICurrentLayoutContext>().Select(SeededLayoutId, "Cedar Valley Subdivision");
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed before the hosts it talks to are stopped, and the directory is
        // removed last.
        await _provider.DisposeAsync();
        await _sidecar.DisposeAsync();
        await _backend.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }

    [AvaloniaFact]
    public async Task The_ops_console_lists_the_seeded_trains_and_a_throttle_step_and_F0_for_one_assigned_on_the_throttles_tab_reach_the_sidecar()
    {
        // Assigns a throttle for Way Freight through the throttles view model first, so the ops
        // console and the engineer cab both have an assignment to show.
        var throttles = new ThrottleAssignmentViewModel(_provider.GetRequiredService<IThrottleService>());
        await throttles.LastRefresh!;
        throttles.SelectedConsist = throttles.Consists.Single(c => c.TrainName == "Way Freight");
        await throttles.AssignCommand.ExecuteAsync(null);
        var assigned = Assert.Single(throttles.Assignments);
        var (root, console, realtime) = await OpenOpsConsoleAsync();
        // Order sorts the tuples by name first, so this check does not depend on the console's own
        // order. Every train starts at speed 0 going forward.
        Assert.Equal([("Coal Drag", 0, "Forward"), ("Valley Passenger", 0, "Forward"), ("Way Freight", 0, "Forward")],
            console.Trains.Select(t => (t.Name, t.Speed, t.Direction)).Order());

        var row = console.Trains.Single(t => t.TrainId == assigned.TrainId);
        row.Speed = 10;
        await console.ApplyThrottleCommand.ExecuteAsync(row);
        // Awaits the realtime client's pending set-throttle send before F0 is toggled; the
        // set-function send is awaited the same way.
        await realtime.WaitForPendingSetThrottleAsync();
        row.Functions[0].IsOn = true;
        await console.ToggleFunctionCommand.ExecuteAsync(row.Functions[0]);
        await realtime.WaitForPendingSetFunctionAsync();
        var cab = _provider.GetRequiredService<OperateConsoleViewModel>();
        // An Engineer start leaves the engineer cab as the selected tab. Its content is cast to
        // EngineerCabViewModel and its first refresh is awaited.
        cab.ApplyStart(new SessionStartOptions(ParticipantRole.Engineer, RailroadEra.Modern));
        var engineerCab = (EngineerCabViewModel)cab.SelectedTab.Content;
        await engineerCab.LastRefresh!;

        Assert.Empty(_provider.GetRequiredService<IDesktopAlertSink>().Active);
        var throttle = Assert.Single(engineerCab.Throttles);
        // The cab shows the assigned virtual address, the speed step set on the ops console and
        // the train name. No alert was raised along the way.
        Assert.Equal((assigned.VirtualAddress.ToString(), 10, "Way Freight"), (throttle.ThrottleId, throttle.SpeedStep, throttle.CabName));
        cab.Dispose();
        root.Dispose();
    }

    [AvaloniaFact]
    public async Task A_click_on_a_turnout_throws_it_to_its_other_position_and_the_console_shows_it()
    {
        var writer = _provider.GetRequiredService<ILayoutEditorWriter>();
        // Adds a turnout cell to the seeded panel and derives the layout graph before the console
        // opens, so the console's scene contains the new cell.
        var cellId = await writer.CreateCellAsync(new CreateCellRequest(SeededPanelId, 5, 3, SwitchboardBand.Turnout, ElementTypeId: 2));
        await writer.DeriveGraphAsync(SeededLayoutId);
        var (root, console, _) = await OpenOpsConsoleAsync();
        var cell = console.Scene.AllCells().Single(c => c.CellId == cellId);

        // Each interaction throws the turnout to its other position. TurnoutAsync waits for the
        // scene to show that position before the next click.
        console.HandleCellInteraction(cellId, SwitchboardBand.Turnout);
        var reversed = await TurnoutAsync(console, cell, TurnoutPosition.Reverse);
        console.HandleCellInteraction(cellId, SwitchboardBand.Turnout);
        var normal = await TurnoutAsync(console, cell, TurnoutPosition.Normal);

        Assert.Equal((TurnoutPosition.Reverse, TurnoutPosition.Normal), (reversed, normal));
        root.Dispose();
    }

    [AvaloniaFact]
    public async Task The_hardware_and_throttles_tabs_list_each_row_once()
    {
        // Puts one throttle on address 3 at speed 40, so the hardware tab has exactly one row to
        // list.
        await _provider.GetRequiredService<NorraTia.Application.Interfaces.ISidecarCommandClient>().SendThrottleAsync(3, 40, forward: true);
        using var console = _provider.GetRequiredService<OperateConsoleViewModel>();
        // A dispatcher's start selects the Throttles tab while its first load still runs.
        console.ApplyStart(new SessionStartOptions(ParticipantRole.Dispatcher, RailroadEra.Modern));
        var hardware = (HardwareStatusViewModel)console.Tabs.Single(t => t.Label == "Hardware").Content;
        var throttles = (ThrottleAssignmentViewModel)console.SelectedTab.Content;

        // Both first loads are awaited, then 200 ms more. A load still running after them gets
        // time to finish, so any duplicated rows would show by the asserts.
        await hardware.LastRefresh!;
        await throttles.LastRefresh!;
        await Task.Delay(200);

        Assert.Equal("3", Assert.Single(hardware.Throttles).ThrottleId);
        // Three consists, the same count as before the doubled load could add any.
        Assert.Equal(3, throttles.Consists.Count);
    }

    [AvaloniaFact]
    public async Task A_consist_picked_on_the_throttles_tab_stays_picked_across_a_poll_and_is_assigned()
    {
        var throttles = new ThrottleAssignmentViewModel(_provider.GetRequiredService<IThrottleService>());
        // The view is shown in a window so that its list control is bound to the view model while
        // the refresh runs.
        var window = new Avalonia.Controls.Window { Content = new NorraTia.App.Views.ThrottleAssignmentView { DataContext = throttles } };
        window.Show();
        await throttles.LastRefresh!;
        // Picks the second consist rather than the first, so a selection reset to the first item
        // would not pass.
        var picked = throttles.SelectedConsist = throttles.Consists[1];

        await throttles.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(picked, throttles.SelectedConsist);
        await throttles.AssignCommand.ExecuteAsync(null);

        // The assignment is made for the consist that was picked before the refresh.
        Assert.Equal(picked.ConsistId, Assert.Single(throttles.Assignments).ConsistId);
        window.Close();
    }

    [Fact]
    public async Task A_restart_whose_engine_exits_at_once_is_reported_as_failed()
    {
        // sh exits at once with status 3; the test needs a POSIX shell on the path.
        using var engine = new ProcessEngineControl("sh", "-c \"exit 3\"");

        var result = await engine.RestartAsync();

        Assert.Equal(EngineRestartOutcome.Failed, result.Outcome);
    }

    [AvaloniaFact]
    public async Task Resuming_the_second_of_two_sessions_opens_it_with_its_role_and_era_and_leaves_two()
    {
        var catalog = _provider.GetRequiredService<ISessionCatalog>();
        // The two sessions differ in layout, role and era, so the console title shows which one
        // was resumed.
        await catalog.StartSessionAsync(SeededLayoutId, "Cedar Valley Subdivision", new SessionStartOptions(ParticipantRole.Engineer, RailroadEra.Modern));
        await catalog.StartSessionAsync(SecondLayoutId, "Harbor Branch", new SessionStartOptions(ParticipantRole.Dispatcher, RailroadEra.Transition));
        using var root = _provider.GetRequiredService<RootViewModel>();
        Invoke(root, MainMenuAction.ResumeSession);
        var list = (SessionListViewModel)root.Current;
        // Waits for the session list to load before choosing from it.
        await list.Ready;

        await list.ResumeCommand.ExecuteAsync(list.Sessions.Single(s => s.LayoutId == SecondLayoutId));

        var console = Assert.IsType<OperateConsoleViewModel>(root.Current);
        Assert.EndsWith("Dispatcher, Transition", console.Title);
        // Resuming opens the session without starting or ending one, so two remain active.
        Assert.Equal(2, (await catalog.GetActiveSessionsAsync()).Count);
    }

    [AvaloniaFact]
    public async Task A_simulated_occupancy_reaches_the_console_through_the_events_poll()
    {
        // Mounts a briefcase for the device layout's organization and makes that layout current
        // before the console is built.
        _provider.GetRequiredService<IBriefcaseContext>().Mount(new BriefcaseInfo(_deviceLayout.OrganizationId, null, "Cascade Sub", "cascade.rspkg", DateTimeOffset.UtcNow, 0));
        _provider.GetRequiredService<ICurrentLayoutContext>().Select(_deviceLayout.Id, _deviceLayout.Name);
        // A plain ServiceProvider does not run hosted services. The event subscriber and the
        // occupancy producer are therefore started by hand here and stopped after the poll.
        Microsoft.Extensions.Hosting.IHostedService[] hosted = [_provider.GetRequiredService<Ue5EventSubscriberService>(), _provider.GetRequiredService<OccupancyInferenceProducer>()];
        foreach (var service in hosted) await service.StartAsync(CancellationToken.None);
        // As AddAppShell's factory builds it with a briefcase mounted.
        using var console = new OpsOperateConsoleViewModel(_provider.GetRequiredService<IOpsSessionRealtime>(), AuthorityLevel.Controller,
            _provider.GetService<ILayoutEditorCatalog>(), _provider.GetService<ICurrentLayoutContext>(), _provider.GetService<ICtcPanelCatalog>());
        await console.Ready;
        using var sidecar = new HttpClient { BaseAddress = new Uri(_sidecar.Urls.First()) };

        // Tells the sidecar that the seeded block is occupied. The change has to travel through
        // the events poll and the hosted services to reach the console.
        await sidecar.PostAsJsonAsync($"/stub/occupancy/{_block.Id}", new { is_occupied = true });
        BlockOccupancy? occupancy = null;
        // Polls up to 100 times at 100 ms, about 10 seconds. Each pass runs one safety poll and
        // reads the state of the cell linked to the block.
        for (var i = 0; i < 100 && occupancy != BlockOccupancy.Occupied; i++)
        {
            await Task.Delay(100);
            await console.RunSafetyPollOnce();
            occupancy = console.Scene.StateAt(_blockCell.Row, _blockCell.Col).Occupancy;
        }
        // The services are stopped before the assertion, so they stop even when the occupied state
        // never arrives.
        foreach (var service in hosted) await service.StopAsync(CancellationToken.None);

        Assert.Equal(BlockOccupancy.Occupied, occupancy);
    }

    private async Task SeedDeviceAsync(InMemoryTenantContexts contexts)
    {
        // All device rows are created under the local operator's organization.
        var organization = LocalOperatorCurrentUserService.DevOrganizationId;
        await using var context = contexts.CreateDbContext();
        _deviceLayout = Layout.Create(organization, "Cascade Sub", "HO", LayoutStatus.Operational);
        _deviceLayout.UpdateIntegrationSettings(OperationsIntegrationMode.Live, "Operator", null, false);
        context.Add(_deviceLayout);
        // The layout is saved before the rows that refer to its id. The panel is saved before the
        // cell that refers to its id.
        await context.SaveChangesAsync();
        _block = LayoutGraphNode.Create(_deviceLayout.Id, organization, "B1", GraphNodeType.NODE, 2, 1);
        var panel = SwitchboardPanel.Create(_deviceLayout.Id, organization, "Main", 0, gridWidth: 10, gridHeight: 5, panelId: Guid.NewGuid());
        var session = OpsSession.Create(organization, Guid.NewGuid(), _deviceLayout.Id, "Tuesday night", null);
        // Starting the session gives the layout a running session.
        session.Start();
        context.AddRange(_block, panel, session);
        await context.SaveChangesAsync();
        _blockCell = SwitchboardCell.Create(panel.Id, organization, 2, 1, SwitchboardBand.Track, 0, 1, 0);
        // This link is how the occupancy test finds the block's state at the cell's row and
        // column.
        _blockCell.SetGraphNodeId(_block.Id);
        context.Add(_blockCell);
        await context.SaveChangesAsync();
    }

    /// <summary>Joins a new multiplayer session from the main menu's panel with Controller authority and enters the console.</summary>
    private async Task<(RootViewModel, OpsOperateConsoleViewModel, DesktopOpsSessionRealtime)> OpenOpsConsoleAsync()
    {
        var root = _provider.GetRequiredService<RootViewModel>();
        Invoke(root, MainMenuAction.JoinOpsSession);
        var panel = (OpsSessionPanelViewModel)root.Current;
        // Controller authority is picked before the session is created.
        panel.SelectAuthorityCommand.Execute(panel.Authorities.Single(a => a.Authority == AuthorityLevel.Controller));
        await panel.CreateCommand.ExecuteAsync(null);
        IOpsSessionRealtime? realtime = null;
        // The handler is subscribed before EnterOperateCommand runs, so it captures the realtime
        // client the panel hands over.
        panel.EnterOperateRequested += (_, e) => realtime = e.Realtime;
        panel.EnterOperateCommand.Execute(null);
        var console = Assert.IsType<OpsOperateConsoleViewModel>(root.Current);
        await console.Ready;
        // Entering replaces the root's current view model with the console, which is awaited until
        // it is ready. The cast gives tests the WaitForPending methods, and callers dispose the
        // returned root.
        return (root, console, (DesktopOpsSessionRealtime)realtime!);
    }

    private static void Invoke(RootViewModel root, MainMenuAction action)
    {
        // Expects the root to be showing the main menu, and runs the menu item that has the given
        // action.
        var menu = (MainMenuViewModel)root.Current;
        menu.InvokeCommand.Execute(menu.Items.Single(i => i.Action == action));
    }

    private static async Task<TurnoutPosition?> TurnoutAsync(OpsOperateConsoleViewModel console, EditorCell cell, TurnoutPosition expected)
    {
        // Polls every 20 ms for up to 100 tries, about 2 seconds. It returns the last state seen,
        // so a wrong or missing position shows up in the assertion.
        for (var i = 0; i < 100 && console.Scene.StateAt(cell.Row, cell.Col).Turnout != expected; i++)
            await Task.Delay(20);
        return console.Scene.StateAt(cell.Row, cell.Col).Turnout;
    }
}
