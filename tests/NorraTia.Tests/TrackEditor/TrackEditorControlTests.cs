/*
 * Hosts TrackEditorControl in a headless Avalonia window over a TrackEditorScene and sends mouse
 * input at cell centres taken from the control's viewport. Clicks raise CellInteraction and update
 * the scene's selection. With an element armed, a drag raises PlacementRequested and adds cells to
 * the scene. In physical mode, a click changes a turnout's or a signal's dynamic state. Each test
 * shows the window and runs queued dispatcher jobs before sending input.
 */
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
        // Maps a row and column to the centre of that cell's screen rectangle, so each press falls
        // inside the intended cell.
        Avalonia.Point At(int row, int col) => control.Viewport.CellScreenRect(row, col).Center;

        // No element is armed yet, so this click only reports the signal cell and selects it.
        window.MouseDown(At(1, 2), MouseButton.Left);
        window.MouseUp(At(1, 2), MouseButton.Left);
        control.ArmedElement = new ElementTypeView(1, "straight", SwitchboardBand.Track, "Straight");
        // The drag from (4, 1) to (4, 3) must give a stub, a straight and a stub, and with the
        // signal the scene then holds four cells.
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

    [AvaloniaFact]
    public void A_click_in_physical_mode_flips_a_generated_turnout_and_cycles_a_signal()
    {
        var scene = new TrackEditorScene(6, 8, 40);
        // The turnout starts Normal, while the signal is placed with no state given.
        scene.SetCell(new EditorCell(Guid.NewGuid(), 1, 1, SwitchboardBand.Turnouts, "turnout-left"), new CellDynamicState(Turnout: TurnoutPosition.Normal));
        scene.SetCell(new EditorCell(Guid.NewGuid(), 3, 3, SwitchboardBand.Signals, "signal-3-aspect"));
        var control = new TrackEditorControl { Scene = scene };
        control.SetMode(SwitchboardDisplayMode.Physical);
        var window = new Window { Width = 400, Height = 300, Content = control };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var kinds = new List<string>();
        control.CellInteraction += (_, e) => kinds.Add(e.InteractionType);

        // One click on each cell: the turnout must raise ThrowTurnout and move to Reverse, and the
        // signal must raise SetSignal and step to Approach.
        foreach (var at in new[] { control.Viewport.CellScreenRect(1, 1).Center, control.Viewport.CellScreenRect(3, 3).Center })
        {
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }

        Assert.Equal(["ThrowTurnout", "SetSignal"], kinds);
        Assert.Equal((TurnoutPosition.Reverse, SignalAspect.Approach), (scene.StateAt(1, 1).Turnout, scene.StateAt(3, 3).Signal));
    }

    [AvaloniaFact]
    public void A_second_click_on_a_selected_turnout_flips_it_back_and_a_ctrl_click_deselects_it()
    {
        var scene = new TrackEditorScene(6, 8, 40);
        scene.SetCell(new EditorCell(Guid.NewGuid(), 1, 1, SwitchboardBand.Turnouts, "turnout-left"), new CellDynamicState(Turnout: TurnoutPosition.Normal));
        var control = new TrackEditorControl { Scene = scene };
        control.SetMode(SwitchboardDisplayMode.Physical);
        var window = new Window { Width = 400, Height = 300, Content = control };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var kinds = new List<string>();
        control.CellInteraction += (_, e) => kinds.Add(e.InteractionType);
        var at = control.Viewport.CellScreenRect(1, 1).Center;

        // Two plain clicks on the same turnout each raise ThrowTurnout, and the second one returns
        // it to Normal.
        for (var i = 0; i < 2; i++)
        {
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }

        Assert.Equal(["ThrowTurnout", "ThrowTurnout"], kinds);
        Assert.Equal(TurnoutPosition.Normal, scene.StateAt(1, 1).Turnout);

        // A third click with Control held removes the turnout from the selection.
        window.MouseDown(at, MouseButton.Left, RawInputModifiers.Control);
        window.MouseUp(at, MouseButton.Left, RawInputModifiers.Control);
        Assert.DoesNotContain((1, 1), scene.Selected);
    }
}
