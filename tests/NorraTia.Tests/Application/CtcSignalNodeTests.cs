using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.RailCommand;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Application;

/// <summary>
/// Issue 38, item 1: a signal node made as the first commit makes it (GraphNodeType.SignalMast) is
/// the signal the CTC panel generator places.
/// </summary>
public class CtcSignalNodeTests
{
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    private static readonly string[] Codes =
    [
        "straight", "curve", "stub", "turnout-left", "turnout-right", "unknown", "text-label", "diamond-crossing",
        "block-marker", "feedback-contact", "crossing-gate", "turntable", "signal-3-aspect", "on-off-switch",
    ];

    private static readonly ElementTypeCatalog Catalog = ElementTypeCatalog.CreateFromSnapshot(
        Codes.Select((code, i) => new ElementTypeDto { Id = i + 1, Code = code, Band = SwitchboardBand.Track, ConnectionsJson = "{}" }));

    [Fact]
    public async Task A_generated_panel_places_a_signal_cell_for_a_SignalMast_node()
    {
        var services = InMemoryTenantContexts.Desktop();
        services.AddSingleton<IElementTypeCatalog>(Catalog);
        await using var provider = services.BuildServiceProvider();
        var layout = Layout.Create(Org, "Cascade Sub", "HO", LayoutStatus.Draft);
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.Layouts.Add(layout);
            context.LayoutGraphNodes.AddRange(
                LayoutGraphNode.Create(layout.Id, Org, "B 3", GraphNodeType.Block, 0, 0, worldX: 0),
                LayoutGraphNode.Create(layout.Id, Org, "TO 4", GraphNodeType.TURNOUT, 2, 0, worldX: 20));
            await context.SaveChangesAsync();
        }

        using var run = provider.CreateScope();
        var dispatcher = run.ServiceProvider.GetRequiredService<IDispatcher>();
        var mast = await dispatcher.SendAsync(new AddGraphNodeCommand { LayoutId = layout.Id, Name = "Sig 3E", NodeType = GraphNodeType.SignalMast, WorldX = 10 });
        var result = await dispatcher.SendAsync(new GenerateCtcPanelCommand { LayoutId = layout.Id, EraStyle = CtcEraStyle.ThreeAspect });

        var cells = await run.ServiceProvider.GetRequiredService<TenantDbContext>().SwitchboardCells
            .Where(c => c.PanelId == result.PanelId).ToListAsync();
        var signal = Assert.Single(cells, c => Catalog.GetById(c.ElementTypeId).Code == "signal-3-aspect");
        Assert.Equal((mast, "Sig 3E"), (signal.GraphNodeId, signal.Name));
    }
}
