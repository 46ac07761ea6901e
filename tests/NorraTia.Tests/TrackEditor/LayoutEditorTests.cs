using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.ViewModels;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.TrackEditor;

/// <summary>
/// The layout editor as the desktop composes it (AddDesktopApplication + AddAppShell) with a briefcase
/// mounted, so its catalog and writer run on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class LayoutEditorTests
{
    private sealed class InMemoryTenantContexts(DbContextOptions<TenantDbContext> options) : IDbContextFactory<TenantDbContext>
    {
        public TenantDbContext CreateDbContext()
        {
            var context = new TenantDbContext(options);
            context.SetTenantId(LocalOperatorCurrentUserService.DevOrganizationId);
            return context;
        }
    }

    [Fact]
    public async Task A_track_run_dragged_on_the_open_panel_is_stored_reloads_with_its_codes_and_undo_removes_it_and_a_save_keeps_a_redrawn_run()
    {
        var org = LocalOperatorCurrentUserService.DevOrganizationId;
        var services = new ServiceCollection().AddDesktopApplication(new ConfigurationBuilder().Build()).AddAppShell();
        services.AddSingleton<IDbContextFactory<TenantDbContext>>(new InMemoryTenantContexts(
            new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options));
        using var provider = services.BuildServiceProvider();
        var layout = Layout.Create(org, "Cascade Sub", "HO", LayoutStatus.Planning);
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.Layouts.Add(layout);
            context.SwitchboardPanels.Add(SwitchboardPanel.Create(layout.Id, org, "Main", 0, gridWidth: 20, gridHeight: 10));
            await context.SaveChangesAsync();
        }
        provider.GetRequiredService<ElementTypeCatalogHolder>().SetCatalog(ElementTypeCatalog.CreateFromSnapshot(
        [
            new ElementTypeDto { Id = 1, Code = "straight", Band = SwitchboardBand.Track, DisplayName = "Straight", IsTrackElement = true },
            new ElementTypeDto { Id = 2, Code = "stub", Band = SwitchboardBand.Track, DisplayName = "Bumper", IsTrackElement = true },
        ]));
        provider.GetRequiredService<IBriefcaseContext>().Mount(new BriefcaseInfo(org, null, "Cascade Sub", "cascade.rspkg", DateTimeOffset.UtcNow, 0));
        var editor = provider.GetRequiredService<MainViewModel>();
        await editor.Ready;

        await editor.HandlePlacementsAsync(new SceneDrawTool().Apply(editor.Editor, null, 0, (2, 1), (2, 4)));
        var stored = await provider.GetRequiredService<ILayoutEditorCatalog>().GetDocumentAsync(layout.Id);
        await editor.UndoAsync();
        var afterUndo = await provider.GetRequiredService<ILayoutEditorCatalog>().GetDocumentAsync(layout.Id);
        var undoneCount = editor.Editor.CellCount;
        await editor.HandlePlacementsAsync(new SceneDrawTool().Apply(editor.Editor, null, 0, (2, 1), (2, 4)));
        await editor.SaveAsync();

        // Bumpers close both ends of the run, the west one turned to face west (4 x 45 degrees).
        var cells = Assert.Single(stored!.Panels).Cells.OrderBy(c => c.Col).Select(c => (c.Row, c.Col, c.Code, c.Orientation));
        Assert.Equal([(2, 1, "stub", (byte)4), (2, 2, "straight", (byte)0), (2, 3, "straight", (byte)0), (2, 4, "stub", (byte)0)], cells);
        Assert.Empty(Assert.Single(afterUndo!.Panels).Cells);
        Assert.Equal(0, undoneCount);
        Assert.StartsWith("Saved — graph:", editor.Status);
        Assert.Equal((false, 4), (editor.IsDirty, editor.Editor.CellCount));
    }
}
