/*
 * Each test runs against a fresh BackendStandIn loaded with a fleet seed file, signed in once in
 * InitializeAsync, with the seeded layout selected in a CurrentLayoutContext. A test builds one
 * screen's view model over its remote catalog, awaits Ready for the first load, then runs its
 * commands and reads back lists, flags and Status. xUnit creates the class and runs
 * InitializeAsync and DisposeAsync for each test, so the host, the token directory and the layout
 * selection are never shared between tests.
 */
using Microsoft.AspNetCore.Builder;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.Domain.Enums;

namespace NorraTia.Tests.Backend;

/// <summary>The main menu's screens, as the desktop composes them online, against the backend stand-in (stubs/Backend) seeded with a small fleet (Data/fleet-seed.json).</summary>
public sealed class DesktopScreenTests : IAsyncLifetime
{
    private static readonly Guid SeededLayoutId = Guid.Parse("cdf8f774-7323-4eea-954f-11d69d9f2847");
    private readonly string _authDirectory = Directory.CreateTempSubdirectory("norratia-auth-").FullName;
    /// <summary>
    /// Screens that work on the current layout read the selection made in InitializeAsync.
    /// </summary>
    private readonly CurrentLayoutContext _layout = new();
    private WebApplication _app = null!;
    private BackendClient _backend = null!;

    public async Task InitializeAsync()
    {
        // The --Seed argument loads the fleet seed file from the Data folder beside the test
        // assembly.
        _app = BackendStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--Seed", Path.Combine(AppContext.BaseDirectory, "Data", "fleet-seed.json")]);
        await _app.StartAsync();
        _backend = new BackendClient(tokenStore: new EncryptedFileTokenStore(_authDirectory));
        // Signed in once here, so every screen below talks to the backend as the same user.
        await _backend.SignInAsync(_app.Urls.First(), "operator@norratia.test", "railroad");
        _layout.Select(SeededLayoutId, "Cedar Valley Subdivision");
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        // The host is disposed first, then its token directory is deleted.
        Directory.Delete(_authDirectory, recursive: true);
    }

    [Fact]
    public async Task A_multiplayer_session_hosted_from_the_panel_in_the_preselected_era_has_its_host_on_the_crew_list()
    {
        // Built without a realtime connection; the assertions read only state that comes from the
        // catalog.
        using var panel = new OpsSessionPanelViewModel(new RemoteOpsSessionCatalog(_backend), realtime: null, _layout);
        // Ready completes after the panel's first load, so the era list and selection exist before
        // the command runs.
        await panel.Ready;

        await panel.CreateCommand.ExecuteAsync(null);

        // No era is chosen in this test, so this is the panel's preselected one, the fourth of the
        // five listed below.
        Assert.Equal("Modern (1970–2025)", panel.SelectedEra.Label);
        Assert.Equal([RailroadEra.EarlySteam, RailroadEra.LateSteam, RailroadEra.Transition, RailroadEra.Modern, RailroadEra.Current], panel.Eras.Select(e => e.Era));
        Assert.True(panel.IsInSession, panel.Status);
        // The signed-in user who hosted is the only crew member; the pattern with is var p reads
        // that single entry's fields inline.
        Assert.Equal(("Pat Operator", "Operator"), Assert.Single(panel.Roster) is var p ? (p.DisplayName, p.AuthorityLevel) : default);
    }

    [Fact]
    public async Task A_started_session_is_listed_for_resume_and_resumes()
    {
        var catalog = new RemoteSessionCatalog(_backend);
        // Started through the catalog before the list view model exists, so the list must find it
        // on its first load.
        await catalog.StartSessionAsync(SeededLayoutId, "Cedar Valley Subdivision", new SessionStartOptions(ParticipantRole.Engineer, RailroadEra.Modern));
        var list = new SessionListViewModel(catalog, _layout);
        await list.Ready;
        var resumed = false;
        list.SessionResumed += (_, _) => resumed = true;

        // Resume takes the one listed session as its parameter.
        await list.ResumeCommand.ExecuteAsync(Assert.Single(list.Sessions));

        Assert.Equal(SeededLayoutId, list.Sessions[0].LayoutId);
        Assert.True(resumed, list.Status);
    }

    [Fact]
    public async Task A_crew_member_added_on_crew_management_is_assigned_to_a_train_and_released()
    {
        var crew = new CrewManagementViewModel(new RemoteCrewCatalog(_backend));
        await crew.Ready;
        var trainId = Guid.NewGuid();

        crew.AddMemberCommand.Execute(null);
        (crew.NewMemberName, crew.NewMemberCallsign) = (" Casey Jones ", "CJ");
        await crew.SaveMemberCommand.ExecuteAsync(null);
        var added = Assert.Single(crew.Members);
        crew.SelectMemberCommand.Execute(added);
        // The train id is given as text, as typed into the form.
        crew.AssignTrainId = trainId.ToString();
        await crew.AssignCommand.ExecuteAsync(null);
        var assignment = Assert.Single(crew.Assignments);
        // Read between assign and release: while assigned, the member is not available.
        var onDuty = crew.Members[0].IsAvailable;
        await crew.ReleaseCommand.ExecuteAsync(assignment);

        Assert.Equal(("Casey Jones", "CJ"), (added.Name, added.Callsign));
        // No DCC address is entered in this test, yet the assignment carries 3.
        Assert.Equal((added.Id, trainId, 3), (assignment.CrewMemberId, assignment.TrainId, assignment.DccAddress));
        Assert.False(onDuty);
        Assert.True(crew.Members[0].IsAvailable, crew.Status);
    }

    [Fact]
    public async Task A_connection_saved_on_hardware_setup_is_listed_and_counts_toward_ops_readiness()
    {
        var setup = new HardwareSetupViewModel(new RemoteHardwareConnectionCatalog(_backend), _layout);
        await setup.Ready;

        setup.NewConnectionCommand.Execute(null);
        (setup.DisplayName, setup.ConnectionString) = ("Main z21", "192.0.2.10");
        await setup.SaveCommand.ExecuteAsync(null);
        var readiness = await new RemoteOpsReadinessCatalog(_backend).GetAsync(SeededLayoutId);

        var saved = Assert.Single(setup.Connections);
        // The only saved connection is marked primary, though the test never sets that.
        Assert.Equal(("Main z21", "192.0.2.10", true), (saved.DisplayName, saved.ConnectionString, saved.IsPrimary));
        // The "hardware" readiness item turns complete once a connection is saved for the selected
        // layout.
        Assert.True(readiness!.Items.Single(i => i.Key == "hardware").IsComplete);
    }

    [Fact]
    public async Task The_fleet_roster_filtered_by_type_shows_only_that_type_also_after_a_refresh()
    {
        var roster = new RosterViewModel(new RemoteRosterCatalog(_backend));
        await roster.Ready;

        // The filter is set before the refresh, to check that the refresh keeps it rather than
        // going back to "All".
        roster.SelectedTypeFilter = "Boxcar";
        await roster.RefreshCommand.ExecuteAsync(null);

        // "All" first, then the types found in the seeded fleet.
        Assert.Equal(["All", "Boxcar", "Locomotive"], roster.TypeFilters);
        Assert.Equal("Boxcar", roster.SelectedTypeFilter);
        // Order() makes the check independent of the order the items arrive in.
        Assert.Equal(["4410", "4411"], roster.Items.Select(i => i.RoadNumber).Order());
    }

    [Fact]
    public async Task Inventory_groups_the_fleet_by_decoder_with_each_groups_share()
    {
        var inventory = new InventoryViewModel(new RemoteRosterCatalog(_backend));
        await inventory.Ready;

        // Only the property is set; Groups is read right after, with no command or await.
        inventory.SelectedGroupBy = InventoryViewModel.ByDecoder;

        Assert.Equal([("(none)", 2), ("ESU", 1)], inventory.Groups.Select(g => (g.Label, g.Count)));
        // Two of three items have no decoder: 2 / 3 = 66.67%, reported to one decimal as 66.7.
        Assert.Equal(66.7, inventory.Groups[0].Percent);
    }
}
