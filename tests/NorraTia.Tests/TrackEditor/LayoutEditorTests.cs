/*
 * Builds the desktop service graph over in-memory tenant contexts and seeds a layout with one
 * 20×10 panel. It then sets a two-entry element type catalog and mounts a briefcase before
 * resolving the editor and awaiting Ready. Tests drive MainViewModel through placement, undo,
 * redo, save, move, delete, resize and panel creation. After each step they read the layout
 * document back through ILayoutEditorCatalog to check what was stored. Each test receives the
 * provider and disposes it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.TrackEditor.Model;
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
    private static async Task<(ServiceProvider Provider, Guid LayoutId, MainViewModel Editor)> OpenEditorAsync()
    {
        // The same organization id is used for the layout, the panel and the mounted briefcase.
        var org = LocalOperatorCurrentUserService.DevOrganizationId;
        var services = InMemoryTenantContexts.Desktop().AddAppShell();
        var provider = services.BuildServiceProvider();
        var layout = Layout.Create(org, "Cascade Sub", "HO", LayoutStatus.Planning);
        // The seed is saved through a scoped context that is disposed before the catalog,
        // briefcase and editor are touched.
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.Layouts.Add(layout);
            context.SwitchboardPanels.Add(SwitchboardPanel.Create(layout.Id, org, "Main", 0, gridWidth: 20, gridHeight: 10));
            await context.SaveChangesAsync();
        }
        // The catalog holds only "straight" and "stub", the two codes a drawn run produces in
        // these tests.
        provider.GetRequiredService<ElementTypeCatalogHolder>().SetCatalog(ElementTypeCatalog.CreateFromSnapshot(
        [
            new ElementTypeDto { Id = 1, Code = "straight", Band = SwitchboardBand.Track, DisplayName = "Straight", IsTrackElement = true },
            new ElementTypeDto { Id = 2, Code = "stub", Band = SwitchboardBand.Track, DisplayName = "Bumper", IsTrackElement = true },
        ]));
        // The briefcase is mounted before the editor is resolved, and tests act only after Ready
        // completes.
        provider.GetRequiredService<IBriefcaseContext>().Mount(new BriefcaseInfo(org, null, "Cascade Sub", "cascade.rspkg", DateTimeOffset.UtcNow, 0));
        var editor = provider.GetRequiredService<MainViewModel>();
        await editor.Ready;
        return (provider, layout.Id, editor);
    }

    [Fact]
    public async Task A_track_run_dragged_on_the_open_panel_is_stored_reloads_with_its_codes_and_undo_removes_it_and_a_save_keeps_the_redone_run()
    {
        var (provider, layoutId, editor) = await OpenEditorAsync();
        using var _ = provider;

        // The run covers row 2 from column 1 to 4. With no element passed, the stored result is
        // still straight track closed by stubs.
        await editor.HandlePlacementsAsync(new SceneDrawTool().Apply(editor.Editor, null, 0, (2, 1), (2, 4)));
        // The document is read right after placement and before any save, which shows that
        // placement alone writes the cells to the store.
        var stored = await provider.GetRequiredService<ILayoutEditorCatalog>().GetDocumentAsync(layoutId);
        await editor.UndoAsync();
        var afterUndo = await provider.GetRequiredService<ILayoutEditorCatalog>().GetDocumentAsync(layoutId);
        // The in-memory cell count is taken between undo and redo and must be 0.
        var undoneCount = editor.Editor.CellCount;
        await editor.RedoAsync();
        // After redo and save, the status must start with "Saved — graph:", IsDirty must be false
        // and the four cells must remain.
        await editor.SaveAsync();

        // Bumpers close both ends of the run, the west one turned to face west (4 x 45 degrees).
        var cells = Assert.Single(stored!.Panels).Cells.OrderBy(c => c.Col).Select(c => (c.Row, c.Col, c.Code, c.Orientation));
        Assert.Equal([(2, 1, "stub", (byte)4), (2, 2, "straight", (byte)0), (2, 3, "straight", (byte)0), (2, 4, "stub", (byte)0)], cells);
        Assert.Empty(Assert.Single(afterUndo!.Panels).Cells);
        Assert.Equal(0, undoneCount);
        Assert.StartsWith("Saved — graph:", editor.Status);
        Assert.Equal((false, 4), (editor.IsDirty, editor.Editor.CellCount));
    }

    [Fact]
    public async Task A_move_is_refused_off_the_grid_or_onto_another_element_and_moves_deletes_a_panel_shrink_and_a_new_panel_reach_the_store()
    {
        var (provider, layoutId, editor) = await OpenEditorAsync();
        using var _ = provider;
        var draw = new SceneDrawTool();
        await editor.HandlePlacementsAsync(draw.Apply(editor.Editor, null, 0, (2, 1), (2, 4)));
        // The second draw is a single straight cell at row 5, column 5.
        await editor.HandlePlacementsAsync(draw.Apply(editor.Editor, new ElementTypeView(1, "straight", SwitchboardBand.Track, "Straight"), 0, (5, 5), (5, 5)));
        // This cell's CellId is what marks it with "*" in the stored listing, so its moves can be
        // followed.
        var single = editor.Editor.CellAt(5, 5)!.Value;
        // Lists the stored cells as "row,col", ordered by row and then by column.
        async Task<string> Stored() => string.Join(" ", (await provider.GetRequiredService<ILayoutEditorCatalog>().GetDocumentAsync(layoutId))!
            .Panels[0].Cells.OrderBy(c => c.Row).ThenBy(c => c.Col).Select(c => $"{c.Row},{c.Col}{(c.CellId == single.CellId ? "*" : "")}"));

        // A shift of (-3, -3) lands on (2, 2), which the run occupies, so it is refused. A shift
        // of (0, 20) takes one coordinate to 25, past both grid sizes. Only the shift of (1, 1)
        // lands on the free cell (6, 6).
        await editor.MoveAsync(new MoveGesture([single], -3, -3));
        Assert.Equal("Move blocked by an existing element.", editor.Status);
        await editor.MoveAsync(new MoveGesture([single], 0, 20));
        Assert.Equal("Move would leave the grid.", editor.Status);
        await editor.MoveAsync(new MoveGesture([single], 1, 1));
        Assert.Equal("2,1 2,2 2,3 2,4 6,6*", await Stored());
        // Deletes the run cells at columns 1 and 2 of row 2.
        await editor.DeleteAsync(editor.Editor.AllCells().Where(c => c.Row == 2 && c.Col < 3).ToList());
        Assert.Equal("2,3 2,4 6,6*", await Stored());
        // Shrinking to 5×5 removes the cell at (6, 6), and the status reports one removed cell.
        // The cells at row 2, columns 3 and 4, lie inside and stay.
        await editor.ResizeActivePanelAsync(5, 5);
        Assert.Equal("2,3 2,4", await Stored());
        Assert.Equal("Resized panel to 5×5 (1 out-of-bounds cell(s) removed).", editor.Status);

        // The new panel is stored after Main, and it becomes the active panel with no cells.
        await editor.CreatePanelAsync("Yard");
        var panels = (await provider.GetRequiredService<ILayoutEditorCatalog>().GetDocumentAsync(layoutId))!.Panels;
        Assert.Equal(["Main", "Yard"], panels.Select(p => p.Name));
        Assert.Equal(("Yard", 0), (editor.ActivePanel!.Name, editor.Editor.CellCount));
    }
}
