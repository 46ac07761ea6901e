using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Desktop;

/// <summary>
/// A signal beside a block-segment cell, derived through the editor writer on a mounted briefcase:
/// Ops Readiness still counts the block and the CTC dispatcher still sets a route from the signal.
/// </summary>
public class SignalBlockDerivationTests
{
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task A_signal_above_a_block_segment_leaves_the_block_counted_and_sets_a_route_from_its_node()
    {
        var services = InMemoryTenantContexts.Desktop();
        await using var provider = services.BuildServiceProvider();
        provider.GetRequiredService<ElementTypeCatalogHolder>().SetCatalog(ElementTypeCatalog.CreateFromSnapshot(new[]
        {
            new ElementTypeDto { Id = 1, Code = "end", Band = SwitchboardBand.Track, ConnectionsJson = """{"ports":[{"name":"a","direction":"East"}]}""" },
            new ElementTypeDto { Id = 2, Code = "straight", Band = SwitchboardBand.Track, ConnectionsJson = """{"ports":[{"name":"a","direction":"East"},{"name":"b","direction":"West"}]}""" },
            new ElementTypeDto { Id = 4, Code = "signal-3-aspect", Band = SwitchboardBand.Signals },
        }));
        var layout = Layout.Create(Org, "Cedar Jct", "HO", LayoutStatus.Operational);
        layout.UpdateIntegrationSettings(OperationsIntegrationMode.Simulated, layout.SessionThemePolicy, null, false);
        SwitchboardCell entry, exit;
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.Layouts.Add(layout);
            await context.SaveChangesAsync();
            var panel = SwitchboardPanel.Create(layout.Id, Org, "Main", 0, 5, 2);
            context.SwitchboardPanels.Add(panel);
            SwitchboardCell Cell(int col, int row, SwitchboardBand band, int type, byte orientation = 0)
            {
                var cell = SwitchboardCell.Create(panel.Id, Org, col, row, band, 0, type, orientation);
                context.SwitchboardCells.Add(cell);
                return cell;
            }
            // A straight line whose second cell is a block segment, a signal above it and one above the fourth cell.
            Cell(0, 1, SwitchboardBand.Track, 1); Cell(2, 1, SwitchboardBand.Track, 2); Cell(3, 1, SwitchboardBand.Track, 2);
            Cell(4, 1, SwitchboardBand.Track, 1, 4);
            Cell(1, 1, SwitchboardBand.Track, 2).SetIsBlockSegment(true);
            entry = Cell(1, 0, SwitchboardBand.Signals, 4);
            exit = Cell(3, 0, SwitchboardBand.Signals, 4);
            await context.SaveChangesAsync();
        }
        provider.GetRequiredService<IBriefcaseContext>().Mount(new BriefcaseInfo(Org, null, "Cedar Jct", "cedar.rspkg", DateTimeOffset.UtcNow, 0));
        Assert.True((await provider.GetRequiredService<ILayoutEditorWriter>().DeriveGraphAsync(layout.Id)).Success);
        Guid NodeOf(SwitchboardCell cell)
        {
            using var scope = provider.CreateScope();
            return scope.ServiceProvider.GetRequiredService<TenantDbContext>().SwitchboardCells.Single(c => c.Id == cell.Id).GraphNodeId!.Value;
        }
        var (entryNode, exitNode) = (NodeOf(entry), NodeOf(exit));

        var readiness = await provider.GetRequiredService<IOpsReadinessCatalog>().GetAsync(layout.Id);
        var route = await provider.GetRequiredService<ICtcPanelCatalog>().RequestRouteAsync(layout.Id, entryNode, exitNode);

        var blocks = readiness.Items.Single(i => i.Key == "blocks");
        Assert.Equal((true, "1 block found"), (blocks.IsComplete, blocks.Evidence));
        Assert.True(route.Success, route.ErrorMessage);
        Assert.Equal(new[] { entryNode, exitNode }, route.RoutePath);
    }
}
