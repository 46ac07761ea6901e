/*
 * Places a right turnout in a live-mode scene and renders its geometry to SVG before and after
 * ToggleTurnout. It checks that the branch path string and the through line string appear only
 * after the throw.
 */
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.RailCommand.Rendering;

namespace NorraTia.Tests.TrackEditor;

public class TrackEditorTurnoutGeometryTests
{
    [Fact]
    public void A_turnout_thrown_in_the_editor_lights_its_branch_in_the_cell_geometry()
    {
        var scene = new TrackEditorScene(6, 8, 100) { Mode = SwitchboardDisplayMode.Live };
        var cell = new EditorCell(Guid.NewGuid(), 1, 1, SwitchboardBand.Switching, "turnout-right");
        scene.SetCell(cell, new CellDynamicState(Turnout: TurnoutPosition.Normal));
        // Svg rebuilds the cell context from the scene on every call, so the second render
        // reflects the toggled state.
        string Svg() => SvgGeometryWriter.Write(CellGeometryProducer.TurnoutSwitch(isRight: true, scene.ContextFor(cell)));
        const string litBranch = "<path d=\"M33,50 Q50,50 100,100\" stroke=\"#cccc44\"";

        var normal = Svg();
        // ToggleTurnout must return true for the turnout placed at (1, 1).
        Assert.True(scene.ToggleTurnout(1, 1));
        var thrown = Svg();

        Assert.DoesNotContain(litBranch, normal);
        Assert.DoesNotContain("<line x1=\"-22\" y1=\"50\" x2=\"122\" y2=\"50\" stroke=\"#555\"", normal);
        Assert.Contains(litBranch, thrown);
        Assert.Contains("<line x1=\"-22\" y1=\"50\" x2=\"122\" y2=\"50\" stroke=\"#555\"", thrown);
    }
}
