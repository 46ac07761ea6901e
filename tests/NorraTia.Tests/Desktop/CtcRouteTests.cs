/*
 * Builds the desktop composition over an in-memory database, loads a catalog of four element types
 * and writes one panel: a main line with a turnout, a stub on its diverging leg and two signals
 * above the track. With a briefcase mounted, the editor writer derives the track graph, and each
 * cell's GraphNodeId is read back in a new scope. The operations engine, the CTC panel catalog and
 * the readiness catalog then run against those node ids. One test covers the echo of a turnout
 * throw, route locking, two refused routes and the block count.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Desktop;

/// <summary>
/// The CTC dispatcher offline (AddDesktopApplication, a briefcase mounted): a panel of two signals
/// and a turnout derived through the editor writer, routes requested through the desktop's
/// ICtcPanelCatalog, a turnout thrown through the operations engine, the block a signal stands by
/// counted by Ops Readiness.
/// </summary>
public class CtcRouteTests
{
    /// <summary>
    /// The layout, the cells and the briefcase all use the local operator organization, the tenant
    /// the desktop composition binds its contexts to.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task A_route_between_two_signals_locks_its_turnout_a_conflicting_one_is_refused_a_throw_is_echoed_and_the_block_by_the_entry_signal_counts()
    {
        var services = InMemoryTenantContexts.Desktop();
        await using var provider = services.BuildServiceProvider();
        // Each track type lists its ports as JSON, each with a compass direction; the signal type
        // is given no ports.
        provider.GetRequiredService<ElementTypeCatalogHolder>().SetCatalog(ElementTypeCatalog.CreateFromSnapshot(new[]
        {
            new ElementTypeDto { Id = 1, Code = "end", Band = SwitchboardBand.Track, ConnectionsJson = """{"ports":[{"name":"a","direction":"East"}]}""" },
            new ElementTypeDto { Id = 2, Code = "straight", Band = SwitchboardBand.Track, ConnectionsJson = """{"ports":[{"name":"a","direction":"East"},{"name":"b","direction":"West"}]}""" },
            new ElementTypeDto { Id = 3, Code = "turnout-left", Band = SwitchboardBand.Turnouts, ConnectionsJson = """{"ports":[{"name":"a","direction":"West"},{"name":"b","direction":"East"},{"name":"c","direction":"NorthEast"}]}""" },
            new ElementTypeDto { Id = 4, Code = "signal-3-aspect", Band = SwitchboardBand.Signals },
        }));
        var layout = Layout.Create(Org, "Cedar Jct", "HO", LayoutStatus.Operational);
        // Switched to simulated integration, keeping its current theme policy, before the layout
        // is saved.
        layout.UpdateIntegrationSettings(OperationsIntegrationMode.Simulated, layout.SessionThemePolicy, null, false);
        SwitchboardCell entry, exit, turnout;
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.Layouts.Add(layout);
            await context.SaveChangesAsync();
            var panel = SwitchboardPanel.Create(layout.Id, Org, "Main", 0, 8, 3);
            context.SwitchboardPanels.Add(panel);
            // Creates a cell at column and row with band, type id and orientation, and adds it to
            // the context; all of them go in the single save after the last one.
            SwitchboardCell Cell(int col, int row, SwitchboardBand band, int type, byte orientation = 0)
            {
                var cell = SwitchboardCell.Create(panel.Id, Org, col, row, band, 0, type, orientation);
                context.SwitchboardCells.Add(cell);
                return cell;
            }
            // A main line with a turnout to a siding, a signal above the track either side of it, the
            // entry signal's track a block segment.
            Cell(0, 1, SwitchboardBand.Track, 1); Cell(1, 1, SwitchboardBand.Track, 2).SetIsBlockSegment(true); Cell(2, 1, SwitchboardBand.Track, 2);
            turnout = Cell(3, 1, SwitchboardBand.Turnouts, 3);
            Cell(4, 1, SwitchboardBand.Track, 2); Cell(5, 1, SwitchboardBand.Track, 2); Cell(6, 1, SwitchboardBand.Track, 1, 4);
            // Column 4, row 0 sits to the north-east of the turnout at column 3, row 1, where its
            // port c points.
            Cell(4, 0, SwitchboardBand.Track, 1, 3);
            // The two signals stand in row 0 above columns 1 and 5, either side of the turnout at
            // column 3.
            entry = Cell(1, 0, SwitchboardBand.Signals, 4);
            exit = Cell(5, 0, SwitchboardBand.Signals, 4);
            await context.SaveChangesAsync();
        }
        // Mounted before derivation, so the writer and the catalogs below answer from this
        // device-side database.
        provider.GetRequiredService<IBriefcaseContext>().Mount(new BriefcaseInfo(Org, null, "Cedar Jct", "cedar.rspkg", DateTimeOffset.UtcNow, 0));
        // Saved twice, as the editor saves: the second derivation replaces the first one's nodes.
        Assert.True((await provider.GetRequiredService<ILayoutEditorWriter>().DeriveGraphAsync(layout.Id)).Success);
        Assert.True((await provider.GetRequiredService<ILayoutEditorWriter>().DeriveGraphAsync(layout.Id)).Success);
        // Read in a fresh scope so it sees the node ids derivation saved, not the cell tracked
        // earlier; .Value throws if a cell got no node.
        Guid NodeOf(SwitchboardCell cell)
        {
            using var scope = provider.CreateScope();
            return scope.ServiceProvider.GetRequiredService<TenantDbContext>().SwitchboardCells.Single(c => c.Id == cell.Id).GraphNodeId!.Value;
        }
        var (entryNode, exitNode, turnoutNode) = (NodeOf(entry), NodeOf(exit), NodeOf(turnout));

        var engine = provider.GetRequiredService<IOperationsEngine>();
        await engine.InitializeAsync(layout.Id, Guid.NewGuid(), Org);
        var echoes = new List<HardwareEventArgs>();
        // Subscribed before the throw, so its echo is caught.
        provider.GetRequiredService<IHardwareAdapter>().EventReceived += (_, e) => echoes.Add(e);
        Assert.True((await engine.ExecuteAsync(new TurnoutCommand(turnoutNode, TurnoutPosition.Normal))).IsSuccess);
        var catalog = provider.GetRequiredService<ICtcPanelCatalog>();
        var route = await catalog.RequestRouteAsync(layout.Id, entryNode, exitNode);
        // The same pair again while the first route is still active, so it is refused as a
        // conflict.
        var conflicting = await catalog.RequestRouteAsync(layout.Id, entryNode, exitNode);
        // Start and end on the same node.
        var same = await catalog.RequestRouteAsync(layout.Id, entryNode, entryNode);
        var live = await catalog.GetLiveStateAsync(layout.Id);
        var readiness = await provider.GetRequiredService<IOpsReadinessCatalog>().GetAsync(layout.Id);

        var echo = Assert.Single(echoes);
        Assert.Equal((OperationsEventType.TurnoutThrown, (Guid?)turnoutNode), (echo.EventType, echo.NodeId));
        Assert.True(route.Success, route.ErrorMessage);
        // The path runs entry, turnout, exit, and that turnout is the only one locked.
        Assert.Equal(new[] { entryNode, turnoutNode, exitNode }, route.RoutePath);
        Assert.Equal(new[] { turnoutNode }, route.TurnoutsLocked);
        // The live state shows the position set by the earlier throw.
        Assert.Equal("Normal", live.TurnoutPositions[turnoutNode]);
        Assert.Equal((false, $"Route conflicts with active route {route.RouteId}"), (conflicting.Success, conflicting.ErrorMessage));
        Assert.Equal((false, "Start and end signals must be different nodes"), (same.Success, same.ErrorMessage));
        var blocks = readiness.Items.Single(i => i.Key == "blocks");
        // Only the cell marked as a block segment counts: one block.
        Assert.Equal((true, "1 block found"), (blocks.IsComplete, blocks.Evidence));
    }
}
