/*
 * Checks JmriLayoutService.ImportFromXml on four inputs. The first is a Layout Editor file read
 * from the test output's Data folder. The second is an inline Panel Editor file whose only turnout
 * comes from an icon. The third is a Layout Editor panel whose background comes from its RGB
 * background attributes, and the last is a file with neither panels nor definitions. xUnit creates
 * a new class instance for each test, so each test gets its own service.
 */
using NorraTia.Shared.Models.Layout;
using NorraTia.Shared.Services;

namespace NorraTia.Tests.Shared;

public class JmriLayoutServiceTests
{
    private readonly JmriLayoutService _service = new();

    [Fact]
    public void ImportFromXml_reads_the_track_plan_and_definitions_of_a_layout_file()
    {
        // The path is built from AppContext.BaseDirectory, so small-layout.xml has to be copied
        // into the output's Data folder.
        var xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "small-layout.xml"));

        var layout = _service.ImportFromXml(xml);

        Assert.Equal("Small Yard", layout.Name);
        Assert.Equal(JmriPanelFormat.LayoutEditor, layout.SourceFormat);
        Assert.Equal("5.2", layout.JmriVersion);
        var turnout = Assert.Single(layout.Turnouts);
        Assert.Equal("TO1", turnout.Id);
        Assert.Equal(TurnoutType.RH_TURNOUT, turnout.Type);
        Assert.Equal(200f, turnout.Center.X);
        Assert.Equal(new[] { "T1", "T2" }, layout.TrackSegments.Select(s => s.Id));
        Assert.True(layout.TrackSegments[0].Mainline);
        Assert.Equal(2, layout.Points.Count);
        Assert.Equal("Yard Lead", Assert.Single(layout.TurnoutDefs).UserName);
        Assert.Equal("LS1", Assert.Single(layout.Sensors).SystemName);
    }

    [Fact]
    public void ImportFromXml_rebuilds_a_panel_editor_turnout_from_its_icon()
    {
        const string xml = """
            <layout-config>
              <paneleditor name="Towers" width="800" height="400">
                <turnouticon turnout="LT7" x="100" y="80">
                  <icons><closed url="program:resources/icons/track/left/closed.gif" /><thrown url="left/thrown.gif" /></icons>
                </turnouticon>
              </paneleditor>
            </layout-config>
            """;

        var layout = _service.ImportFromXml(xml);

        Assert.Equal(JmriPanelFormat.PanelEditor, layout.SourceFormat);
        var turnout = Assert.Single(layout.Turnouts);
        // The turnouticon element carries no type attribute, so LH_TURNOUT can only come from its
        // icon URLs, which point at left-hand images.
        Assert.Equal(TurnoutType.LH_TURNOUT, turnout.Type);
        Assert.Equal("LT7", turnout.TurnoutName);
    }

    [Fact]
    public void ImportFromXml_takes_a_layout_editor_background_from_its_background_colour_not_its_track_colour()
    {
        const string xml = """
            <layout-config>
              <LayoutEditor name="Main" defaulttrackcolor="black" redBackground="255" greenBackground="255" blueBackground="204" />
            </layout-config>
            """;

        var layout = _service.ImportFromXml(xml);

        // The background attributes 255, 255 and 204 become FF, FF and CC. The black track colour
        // must not be used.
        Assert.Equal("#FFFFCC", layout.BackgroundColor);
    }

    [Fact]
    public void ImportFromXml_rejects_a_file_with_no_panel_and_no_definitions()
    {
        // A root element with nothing in it throws rather than returning an empty layout.
        Assert.Throws<InvalidOperationException>(() => _service.ImportFromXml("<layout-config />"));
    }
}
