/*
 * Checks states and fields that one part of the code writes and another part reads. An incident
 * put into response still counts as open on the trainmaster scorecard. A turnout found in a
 * TrainController file becomes a left or right turnout cell. A generated CTC panel links its
 * signal and turnout cells to their graph nodes. A fast clock moves by its ratio, and a throttle
 * command changes a train's speed. The database tests seed data in one DI scope and act in a fresh
 * scope from the same provider, so handlers read what was saved rather than objects the seeding
 * context still tracks.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.RailCommand;
using NorraTia.Application.Commands.RailCommand.Roles;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.RailCommand;
using NorraTia.Infrastructure.Services.Simulation;
using NorraTia.Infrastructure.Services.TrainController;

namespace NorraTia.Tests.Application;

/// <summary>
/// States and fields written here under other names than the first commit's code reads
/// (incident in response, TrainController turnouts, generated CTC cells, fast clock, throttle).
/// </summary>
public class StateNameTests
{
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    /// <summary>
    /// The element-type codes that the builders and the assertions look up. The position in this
    /// array fixes each id, so "straight" is id 1 and "turnout-left" is id 4.
    /// </summary>
    private static readonly string[] Codes =
    [
        "straight", "curve", "stub", "turnout-left", "turnout-right", "unknown", "text-label", "diamond-crossing",
        "block-marker", "feedback-contact", "crossing-gate", "turntable", "signal-3-aspect", "on-off-switch",
    ];

    /// <summary>
    /// Builds the catalog from a fixed snapshot instead of a database, giving each code the id i +
    /// 1, the Track band and empty connections, so a cell's ElementTypeId can be mapped back to its
    /// code.
    /// </summary>
    private static readonly ElementTypeCatalog Catalog = ElementTypeCatalog.CreateFromSnapshot(
        Codes.Select((code, i) => new ElementTypeDto { Id = i + 1, Code = code, Band = SwitchboardBand.Track, ConnectionsJson = "{}" }));

    /// <summary>
    /// Each call gives a new provider over the in-memory desktop registrations, with this catalog
    /// added as the IElementTypeCatalog singleton.
    /// </summary>
    private static ServiceProvider Desktop()
    {
        var services = InMemoryTenantContexts.Desktop();
        services.AddSingleton<IElementTypeCatalog>(Catalog);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task An_incident_in_response_counts_open_on_the_scorecard()
    {
        using var provider = Desktop();
        var layoutId = Guid.NewGuid();
        var incident = TrainmasterIncident.CreateManual(Org, layoutId, TrainmasterIncidentCategory.Other, IncidentSeverity.Major, "Stalled train");
        // The incident is seeded and saved in its own scope before the command runs, so the
        // dispatcher's scope reads it from the store.
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.TrainmasterIncidents.Add(incident);
            await context.SaveChangesAsync();
        }

        using var run = provider.CreateScope();
        var dispatcher = run.ServiceProvider.GetRequiredService<IDispatcher>();
        // Moving the incident into response is the state under test, and the scorecard for its
        // layout must still count it among the open incidents.
        Assert.True((await dispatcher.SendAsync(new BeginIncidentResponseCommand { IncidentId = incident.Id })).IsSuccess);
        var scorecard = await dispatcher.QueryAsync(new GetTrainmasterScorecardQuery { LayoutId = layoutId });

        Assert.Equal(1, scorecard.Value!.OpenIncidents);
    }

    [Fact]
    public async Task A_TrainController_switchboard_turnout_is_stored_as_a_left_or_right_turnout()
    {
        // A straight run (2,5)-(3,5)-(4,5) with a diverging leg (3,5)-(4,6): the extractor emits a
        // Left or Right at (3,5).
        var payload = new MemoryStream();
        // The parser's input is a 16-byte lead-in, then one 19-byte record per track segment: a
        // 3-byte marker, the two end cells as four unsigned 16-bit values in the machine's byte
        // order, and 8 more bytes.
        payload.Write(new byte[16]);
        // Cell (3,5) is an end of all three segments, and it is the only cell shared by more than
        // one segment; (2,5), (4,5) and (4,6) each touch a single segment.
        foreach (var (c0, r0, c1, r1) in new[] { (2, 5, 3, 5), (3, 5, 4, 5), (3, 5, 4, 6) })
        {
            payload.Write([0xE7, 0x15, 0x00]);
            foreach (var v in new[] { c0, r0, c1, r1 })
                payload.Write(BitConverter.GetBytes((ushort)v));
            payload.Write(new byte[8]);
        }
        using var file = new MemoryStream();
        // leaveOpen keeps file usable after the archive is disposed. The archive must be disposed
        // before parsing, because only then is its zip directory written to the stream.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = zip.CreateEntry("layout.tmp").Open())
            entry.Write(payload.ToArray());
        // Rewinds to the start so the parser reads the whole archive.
        file.Position = 0;

        var parsed = await new TrainControllerParserService(NullLogger<TrainControllerParserService>.Instance).ParseYrrgFileAsync(file, "layout.yrrg");
        // The parsed result feeds the cell builder, which builds cells under a fresh Guid for this
        // organization using the same catalog.
        var built = new CellCanvasBuilder(NullLogger<CellCanvasBuilder>.Instance, Catalog).Build(parsed, Guid.NewGuid(), Org);

        Assert.Equal(1, parsed.SwitchboardSummary.Turnouts);
        // Exactly one cell may sit at (3,5), and its code must be one of the two turnout codes;
        // which side it is is not pinned down.
        var turnout = Assert.Single(built.Cells, c => c.Col == 3 && c.Row == 5);
        Assert.Contains(Catalog.GetById(turnout.ElementTypeId).Code, new[] { "turnout-left", "turnout-right" });
    }

    [Fact]
    public async Task A_generated_panel_has_the_signal_mast_and_turnout_cells_with_their_nodes_and_names_and_its_straight_draws_as_track()
    {
        using var provider = Desktop();
        // The layout is saved first, and the nodes are then created against its Id and saved in
        // the same scope.
        var layout = Layout.Create(Org, "Cascade Sub", "HO", LayoutStatus.Draft);
        LayoutGraphNode turnout, signal;
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.Layouts.Add(layout);
            await context.SaveChangesAsync();
            // One turnout node and one signal-mast node, ten world units apart on X; their names
            // are what the generated cells must carry.
            turnout = LayoutGraphNode.Create(layout.Id, Org, "TO 1", GraphNodeType.TURNOUT, 0, 0, worldX: 0);
            signal = LayoutGraphNode.Create(layout.Id, Org, "Sig 2E", GraphNodeType.SignalMast, 1, 0, worldX: 10);
            context.LayoutGraphNodes.AddRange(turnout, signal);
            await context.SaveChangesAsync();
        }

        using var run = provider.CreateScope();
        // Under the ThreeAspect era style, the signal is expected as the "signal-3-aspect"
        // element.
        var result = await run.ServiceProvider.GetRequiredService<IDispatcher>().SendAsync(
            new GenerateCtcPanelCommand { LayoutId = layout.Id, EraStyle = CtcEraStyle.ThreeAspect });

        var cells = await run.ServiceProvider.GetRequiredService<TenantDbContext>().SwitchboardCells
            .Where(c => c.PanelId == result.PanelId).ToListAsync();
        // Resolves a cell's ElementTypeId through the same catalog snapshot that the services were
        // given.
        string Code(SwitchboardCell c) => Catalog.GetById(c.ElementTypeId).Code;
        var signalCell = Assert.Single(cells, c => Code(c) == "signal-3-aspect");
        Assert.Equal((signal.Id, "Sig 2E"), (signalCell.GraphNodeId, signalCell.Name));
        // The turnout must come out as "turnout-left" specifically, linked to the turnout node and
        // named after it.
        var turnoutCell = Assert.Single(cells, c => Code(c) == "turnout-left");
        Assert.Equal((turnout.Id, "TO 1"), (turnoutCell.GraphNodeId, turnoutCell.Name));
        // Every straight cell, however many there are, must be in the Track band; this assertion
        // also holds if no straight cell is generated.
        Assert.All(cells.Where(c => Code(c) == "straight"), c => Assert.Equal(SwitchboardBand.Track, c.Band));
    }

    [Fact]
    public async Task A_panel_is_generated_when_a_second_main_line_runs_on_to_a_removed_node()
    {
        using var provider = Desktop();
        var layout = Layout.Create(Org, "Cascade Sub", "HO", LayoutStatus.Draft);
        LayoutGraphNode east;
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.Layouts.Add(layout);
            await context.SaveChangesAsync();
            // Adds an unconnected node at the given world position to the context; nodes and edges
            // are stored together by the single save below.
            LayoutGraphNode Node(string name, double x, double y)
            {
                var node = LayoutGraphNode.Create(layout.Id, Org, name, GraphNodeType.NODE, 0, 0, worldX: x, worldY: y);
                context.LayoutGraphNodes.Add(node);
                return node;
            }
            void Main(LayoutGraphNode from, LayoutGraphNode to) =>
                context.LayoutGraphEdges.Add(LayoutGraphEdge.Create(layout.Id, Org, from.Id, to.Id, "Straight", "Main", null, null));
            // The main line A-B-C, and a second main line D-E whose edge on to F outlives F's removal.
            var (a, b, c, d, f) = (Node("A", 0, 0), Node("B", 10, 0), Node("C", 20, 0), Node("D", 0, 20), Node("F", 20, 20));
            east = Node("E", 10, 20);
            Main(a, b); Main(b, c); Main(d, east); Main(east, f);
            // F is marked removed through DeletedAt in the same save that stores the edge E-F. The
            // edge therefore still points at a removed node when the panel is generated.
            f.DeletedAt = DateTime.UtcNow;
            await context.SaveChangesAsync();
        }

        using var run = provider.CreateScope();
        var result = await run.ServiceProvider.GetRequiredService<IDispatcher>().SendAsync(
            new GenerateCtcPanelCommand { LayoutId = layout.Id, EraStyle = CtcEraStyle.ThreeAspect });

        var cells = await run.ServiceProvider.GetRequiredService<TenantDbContext>().SwitchboardCells
            .Where(c => c.PanelId == result.PanelId).ToListAsync();
        // Generation must complete and still place a cell for E, the node whose edge leads on to
        // the removed F.
        Assert.Contains(cells, c => c.GraphNodeId == east.Id);
    }

    [Fact]
    public async Task A_fast_clock_at_four_to_one_moves_an_hour_in_fifteen_minutes()
    {
        var clock = new FastClockService(NullLogger<FastClockService>.Instance);
        var layoutId = Guid.NewGuid();
        var start = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
        // At four to one, 15 real minutes become 60 layout minutes. Registering, starting and then
        // ticking by 15 minutes should leave the clock exactly one hour past its start.
        clock.RegisterLayout(layoutId, start, TimeCompressionRatio.FourToOne);
        await clock.StartClockAsync(layoutId);

        clock.Tick(layoutId, TimeSpan.FromMinutes(15));

        Assert.Equal(start.AddHours(1), clock.GetCurrentTime(layoutId));
    }

    [Fact]
    public void A_throttle_command_changes_the_train_speed_in_the_layout_state()
    {
        var state = LayoutState.Empty(Guid.NewGuid(), Org);
        var train = Guid.NewGuid();
        // A TrainPlaced event carrying the train's id and name as JSON puts the train into the
        // state, so the throttle command has a train to act on.
        var placed = OperationsEvent.Create(state.LayoutId, Org, OperationsEventType.TrainPlaced,
            eventData: JsonSerializer.Serialize(new { TrainId = train, Name = "CZ-1" }));
        state.Apply(placed);

        // The command reads the state to produce its events, and applying each event in order is
        // what changes the train: 40 forward is expected to end as speed 40.
        foreach (var evt in new ThrottleCommand(train, 40, Direction.Forward).ToEvents(state))
            state.Apply(evt);

        Assert.Equal(40, state.Trains[train].Speed);
    }
}
