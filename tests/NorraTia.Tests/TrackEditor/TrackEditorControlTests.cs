using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using NorraTia.App.TrackEditor;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Tests.TrackEditor;

public class TrackEditorControlTests
{
    [AvaloniaFact]
    public void A_click_reports_the_cell_to_the_panel_and_a_drag_with_an_element_armed_places_a_run()
    {
        var scene = new TrackEditorScene(6, 8, 40);
        var signal = new EditorCell(Guid.NewGuid(), 1, 2, SwitchboardBand.Signals, "signal-3-aspect");
        scene.SetCell(signal);
        var control = new TrackEditorControl { Scene = scene };
        var window = new Window { Width = 400, Height = 300, Content = control };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var clicks = new List<CellInteractionRequest>();
        var draws = new List<DrawResult>();
        control.CellInteraction += (_, e) => clicks.Add(e);
        control.PlacementRequested += (_, e) => draws.Add(e);
        Avalonia.Point At(int row, int col) => control.Viewport.CellScreenRect(row, col).Center;

        window.MouseDown(At(1, 2), MouseButton.Left);
        window.MouseUp(At(1, 2), MouseButton.Left);
        control.ArmedElement = new ElementTypeView(1, "straight", SwitchboardBand.Track, "Straight");
        window.MouseDown(At(4, 1), MouseButton.Left);
        window.MouseMove(At(4, 3));
        window.MouseUp(At(4, 3), MouseButton.Left);

        var click = Assert.Single(clicks);
        Assert.Equal((signal.CellId, SwitchboardBand.Signals, "signal-3-aspect"), (click.CellId, click.Band, click.ElementTypeCode));
        Assert.Contains((1, 2), scene.Selected);
        var draw = Assert.Single(draws);
        Assert.Equal([(4, 1, "stub"), (4, 2, "straight"), (4, 3, "stub")], draw.Placements.Select(p => (p.Row, p.Col, p.Code)));
        Assert.Equal(4, scene.CellCount);
    }
}
