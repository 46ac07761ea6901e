/*
 * Opens the editor's MainViewModel against BackendStandIn's default seed and draws a closed loop
 * with SceneDrawTool in eight drags. It then compares the cells the backend holds with the
 * editor's own cells and saves. InitializeAsync starts the host and signs in; DisposeAsync stops
 * it and deletes the temp token directory.
 */
using Microsoft.AspNetCore.Builder;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.ViewModels;

namespace NorraTia.Tests.Backend;

/// <summary>The layout editor online against the backend stand-in on its default seed (stubs/Backend/seed.json).</summary>
public sealed class EditorSeedTests : IAsyncLifetime
{
    private static readonly Guid SeededLayoutId = Guid.Parse("cdf8f774-7323-4eea-954f-11d69d9f2847");
    private readonly string _authDirectory = Directory.CreateTempSubdirectory("norratia-auth-").FullName;
    private WebApplication _app = null!;
    private BackendClient _backend = null!;

    public async Task InitializeAsync()
    {
        _app = BackendStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        _backend = new BackendClient(tokenStore: new EncryptedFileTokenStore(_authDirectory));
        await _backend.SignInAsync(_app.Urls.First(), "operator@norratia.test", "railroad");
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_authDirectory, recursive: true);
    }

    [Fact]
    public async Task A_loop_drawn_on_the_seeded_panel_is_stored_whole_and_saves_its_graph()
    {
        var layout = new CurrentLayoutContext();
        // The editor opens on the layout selected here.
        layout.Select(SeededLayoutId, "Cedar Valley Subdivision");
        var catalog = new RemoteLayoutEditorCatalog(_backend);
        using var editor = new MainViewModel(new RemoteLayoutCatalog(_backend), catalog,
            new RemoteElementPaletteCatalog(_backend), new RemoteLayoutEditorWriter(_backend), layout);
        // Drawing waits for Ready, so the seeded panel and the palette are loaded first.
        await editor.Ready;
        var draw = new SceneDrawTool();
        var statuses = new List<string>();

        // An octagon: four straight runs joined by four diagonals, each drag starting on the last one's end, so every corner bends into a curve.
        foreach (var (from, to) in new[] { ((6, 9), (6, 12)), ((6, 12), (8, 14)), ((8, 14), (9, 14)), ((9, 14), (11, 12)),
                     ((11, 12), (11, 9)), ((11, 9), (9, 7)), ((9, 7), (8, 7)), ((8, 7), (6, 9)) })
        {
            // Apply turns one drag between two grid points into placements; HandlePlacementsAsync
            // stores them and sets Status, which is kept after every drag.
            await editor.HandlePlacementsAsync(draw.Apply(editor.Editor, null, 0, from, to));
            statuses.Add(editor.Status);
        }
        // Read through the catalog rather than the editor, before the save, so it shows what the
        // placements alone already stored.
        var stored = (await catalog.GetDocumentAsync(SeededLayoutId))!.Panels[0].Cells;
        await editor.SaveAsync();

        // No drag's status may report a cell code the palette does not know.
        Assert.All(statuses, s => Assert.DoesNotContain("unknown type", s));
        // Ordered tuples let both cell sets be compared regardless of order.
        Assert.Equal(editor.Editor.AllCells().Select(c => (c.Row, c.Col, c.Code)).Order(), stored.Select(c => (c.Row, c.Col, c.Code)).Order());
        // One curve for each of the octagon's eight corners.
        Assert.Equal(8, stored.Count(c => c.Code == "curve"));
        Assert.Equal(["Track", "Turnouts", "Crossing", "Signals"], editor.Palette.Bands.Select(b => b.Name));
        // The save's status reports the graph derived from the panel.
        Assert.StartsWith("Saved — graph:", editor.Status);
    }
}
