using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Import;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.Operations;
using NorraTia.Application.Commands.RailCommand;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Extensions;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.Operations;
using NorraTia.Infrastructure.Services.RailCommand;
using NorraTia.Infrastructure.Services.TrainController;

namespace NorraTia.Tests.Application;

/// <summary>
/// Jobs that read a new entity's Id before it is saved (BaseEntity gives it at construction),
/// through the dispatcher on the device-side TenantDbContext (EF InMemory, operator tenant).
/// </summary>
public class EntityIdImportTests
{
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    /// <summary>
    /// Desktop composition plus the services the import, switch list and schedule handlers take.
    /// </summary>
    private static ServiceProvider Provider()
    {
        var services = InMemoryTenantContexts.Desktop();
        // The import's and the switch list's 008 services, as a host registers them.
        services.AddScoped<ITrainControllerParserService, TrainControllerParserService>();
        services.AddScoped<ICellCanvasBuilder, CellCanvasBuilder>();
        services.AddGraphServices();
        // Only the context and logger are real; the other SubscriptionService dependencies are
        // passed as null here.
        services.AddScoped<ISubscriptionEnforcementService>(sp => new SubscriptionEnforcementService(
            sp.GetRequiredService<TenantDbContext>(),
            new SubscriptionService(sp.GetRequiredService<TenantDbContext>(), null!, NullLogger<SubscriptionService>.Instance, null!, null!, null!, null!, null!, null!),
            NullLogger<SubscriptionEnforcementService>.Instance));
        services.AddScoped<ITrainBuildingService, TrainBuildingService>();
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task A_jmri_import_joins_each_segment_to_the_nodes_it_names()
    {
        // Three segments chain A1 to TO1 to TO2 to A2; each names its ends by connect1name and
        // connect2name.
        const string xml = """
            <layout-config>
              <LayoutEditor name="Two Towers">
                <positionablepoint ident="A1" type="1" connect1name="T1"><coords x="10" y="100" /></positionablepoint>
                <positionablepoint ident="A2" type="1" connect1name="T3"><coords x="400" y="100" /></positionablepoint>
                <layoutturnout ident="TO1" type="RH_TURNOUT" connectaname="T1" connectbname="T2"><coords x="100" y="100" /></layoutturnout>
                <layoutturnout ident="TO2" type="LH_TURNOUT" connectaname="T3" connectbname="T2"><coords x="300" y="100" /></layoutturnout>
                <tracksegment ident="T1" connect1name="A1" type1="1" connect2name="TO1" type2="2" mainline="yes" />
                <tracksegment ident="T2" connect1name="TO1" type1="3" connect2name="TO2" type2="3" mainline="yes" />
                <tracksegment ident="T3" connect1name="TO2" type1="2" connect2name="A2" type2="1" mainline="no" />
              </LayoutEditor>
            </layout-config>
            """;
        using var provider = Provider();
        using var scope = provider.CreateScope();
        // The layout is not seeded; edges are found by this Id alone.
        var layoutId = Guid.NewGuid();

        var result = await scope.ServiceProvider.GetRequiredService<IDispatcher>().SendAsync(new ImportJmriToGraphCommand { LayoutId = layoutId, XmlContent = xml });

        Assert.Empty(result.Warnings);
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        // Maps node Ids to names so edges can be compared by the names in the XML.
        var names = await context.LayoutGraphNodes.ToDictionaryAsync(n => n.Id, n => n.Name);
        var edges = await context.LayoutGraphEdges.Where(e => e.LayoutId == layoutId).Select(e => new { e.SourceNodeId, e.TargetNodeId }).ToListAsync();
        // Both lists are ordered so storage order doesn't matter, but each edge must run from
        // connect1 to connect2.
        Assert.Equal(new[] { ("A1", "TO1"), ("TO1", "TO2"), ("TO2", "A2") }.Order(), edges.Select(e => (names[e.SourceNodeId], names[e.TargetNodeId])).Order());
    }

    [Fact]
    public async Task A_train_controller_import_stores_its_cells_on_the_layouts_panel()
    {
        using var provider = Provider();
        // The catalog is set on the root provider before any scope; type 1 "straight" is the only
        // element the parser can map.
        provider.GetRequiredService<ElementTypeCatalogHolder>().SetCatalog(ElementTypeCatalog.CreateFromSnapshot(
        [
            new ElementTypeDto { Id = 1, Code = "straight", Band = SwitchboardBand.Track, DisplayName = "Straight", IsTrackElement = true },
        ]));
        // A .yrrg zip whose project entry holds one straight run (2,5)-(3,5)-(4,5).
        var payload = new MemoryStream();
        // Sixteen leading bytes, then per run three marker bytes, four ushort coordinates (c0, r0,
        // c1, r1) and eight zero bytes: 19 bytes each.
        payload.Write(new byte[16]);
        // Two runs share (3,5), so three distinct cells are expected, not four.
        foreach (var (c0, r0, c1, r1) in new[] { (2, 5, 3, 5), (3, 5, 4, 5) })
        {
            payload.Write([0xE7, 0x15, 0x00]);
            foreach (var v in new[] { c0, r0, c1, r1 })
                payload.Write(BitConverter.GetBytes((ushort)v));
            payload.Write(new byte[8]);
        }
        using var file = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which is when the zip
        // is written out.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = zip.CreateEntry("yard.tmp").Open())
            entry.Write(payload.ToArray());
        // Rewound so the handler reads the zip from its start.
        file.Position = 0;
        using var scope = provider.CreateScope();
        var dispatcher = scope.ServiceProvider.GetRequiredService<IDispatcher>();

        var imported = await dispatcher.SendAsync(new ImportTrainControllerCommand { FileStream = file, FileName = "yard.yrrg", OrganizationId = Org });

        Assert.True(imported.Success, imported.ErrorMessage);
        // The import creates the layout, so its Id comes from the result.
        var switchboard = await dispatcher.QueryAsync(new GetSwitchboardForEditorQuery { LayoutId = imported.LayoutId!.Value });
        var panel = Assert.Single(switchboard!.Panels);
        Assert.Equal(new[] { (2, 5), (3, 5), (4, 5) }, panel.Cells.Select(c => (c.Col, c.Row)).OrderBy(c => c));
    }

    [Fact]
    public async Task A_generated_switch_list_owns_its_moves()
    {
        using var provider = Provider();
        var layoutId = Guid.NewGuid();
        // Created outside the seed scope so its Id, given at construction, is known to the
        // command.
        var train = Train.Create(layoutId, Org, "X101");
        using (var seed = provider.CreateScope())
        {
            var context = seed.ServiceProvider.GetRequiredService<TenantDbContext>();
            var car = CarCard.Create(Org, layoutId, "ATSF 1234", "XM", "Boxcar", "ATSF");
            car.MoveTo(null, "Argentine Yard");
            // The car is tied to the train by name, not by Id.
            car.AssignToTrain(train.Name);
            context.Trains.Add(train);
            context.CarCards.Add(car);
            await context.SaveChangesAsync();
        }
        using var scope = provider.CreateScope();

        var result = await scope.ServiceProvider.GetRequiredService<IDispatcher>().SendAsync(new GenerateSwitchlistCommand { TrainId = train.Id, LayoutId = layoutId, OrganizationId = Org });

        Assert.True(result.Success, result.ErrorMessage);
        var id = Assert.Single(result.SwitchlistIds);
        var context2 = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        // The only stored move must point at the only switch list returned.
        Assert.Equal(id, Assert.Single(await context2.SwitchMoves.ToListAsync()).SwitchListId);
    }

    [Fact]
    public async Task Steps_added_to_a_stored_schedule_are_inserted_and_the_schedule_is_updated()
    {
        using var provider = Provider();
        // Stored with no steps; the update below has to insert both.
        var schedule = OperationsSchedule.Create(Guid.NewGuid(), Org, "Yard job", "Normal");
        using (var seed = provider.CreateScope())
        {
            var context = seed.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.OperationsSchedules.Add(schedule);
            await context.SaveChangesAsync();
        }
        using var scope = provider.CreateScope();

        var result = await scope.ServiceProvider.GetRequiredService<IDispatcher>().SendAsync(new UpdateOperationsScheduleCommand
        {
            ScheduleId = schedule.Id,
            Name = "Yard job east",
            Steps = [new ScheduleStepDto { Order = 0, StepType = "Move", SpeedMph = 10 }, new ScheduleStepDto { Order = 1, StepType = "Wait", WaitDurationSeconds = 30 }]
        });

        Assert.True(result.Success, result.ErrorMessage);
        // A new scope reads from the store, not from the updating scope's tracker.
        using var check = provider.CreateScope();
        var stored = await check.ServiceProvider.GetRequiredService<TenantDbContext>().OperationsSchedules.Include(s => s.Steps).SingleAsync();
        Assert.Equal("Yard job east", stored.Name);
        Assert.Equal(new[] { "Move", "Wait" }, stored.Steps.OrderBy(s => s.StepOrder).Select(s => s.StepType));
    }
}
