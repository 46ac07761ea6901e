/*
 * Renders single cells of a 100-unit switchboard grid through CellGeometryProducer and
 * SvgGeometryWriter, and pins the exact SVG markup. Any change in a coordinate, a colour or the
 * element order shows up here. Kinds lists the element tag names in the order they are written.
 */
using System.Text.RegularExpressions;
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.RailCommand.Rendering;

namespace NorraTia.Tests.RailCommand;

public class CellGeometryProducerTests
{
    /// <summary>
    /// Captures the word right after each &lt;; closing tags start with &lt;/ and so never match.
    /// </summary>
    private static string[] Kinds(string svg) => Regex.Matches(svg, @"<(\w+)").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void A_straight_track_cell_draws_three_rails_across_the_cell_and_three_ties()
    {
        var svg = SvgGeometryWriter.Write(CellGeometryProducer.TrackGeometry("straight", CellRenderContext.EditDefault(100)));

        Assert.Equal(Enumerable.Repeat("line", 6), Kinds(svg));
        // The centre rail at y 50 comes first, in #c0c0c0 at width 3. The two outer rails follow,
        // 10 units above and below, at width 1. All three run from -22 to 122, which is 22 units
        // past each edge of the 100-unit cell.
        Assert.StartsWith(
            "<line x1=\"-22\" y1=\"50\" x2=\"122\" y2=\"50\" stroke=\"#c0c0c0\" stroke-width=\"3\"/>"
            + "<line x1=\"-22\" y1=\"40\" x2=\"122\" y2=\"40\" stroke=\"#888\" stroke-width=\"1\"/>"
            + "<line x1=\"-22\" y1=\"60\" x2=\"122\" y2=\"60\" stroke=\"#888\" stroke-width=\"1\"/>", svg);
        // Ties are the lines that start at y 35, one each at x 25, 50 and 75, a quarter of the
        // cell apart.
        Assert.Equal(new[] { "25", "50", "75" }, Regex.Matches(svg, "<line x1=\"(\\d+)\" y1=\"35\"").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public void A_right_hand_turnout_draws_the_through_rails_and_a_branch_arc_lit_by_its_position()
    {
        // Live mode with the turnout at ClosedReversed. The branch is then drawn in the lit
        // colour, and the through rail in the darker #555.
        var ctx = CellRenderContext.EditDefault(100) with { Mode = SwitchboardDisplayMode.Live, TurnoutState = TurnoutPosition.ClosedReversed };

        var svg = SvgGeometryWriter.Write(CellGeometryProducer.TurnoutSwitch(isRight: true, ctx));

        Assert.Equal(new[] { "line", "line", "line", "line", "line", "line", "path", "path", "path", "circle" }, Kinds(svg));
        Assert.Contains("<line x1=\"-22\" y1=\"50\" x2=\"122\" y2=\"50\" stroke=\"#555\" stroke-width=\"3\"/>", svg);
        // A right-hand branch curves from (33,50) to the cell's corner at (100,100). That corner
        // lies below the through rail because SVG y grows downward; the left-hand branch ends at
        // (100,0) instead.
        Assert.Contains("<path d=\"M33,50 Q50,50 100,100\" stroke=\"#cccc44\" stroke-width=\"3\" fill=\"none\"/>", svg);
        Assert.Contains("<path d=\"M33,40 Q50,40 92.9,92.9\" stroke=\"#999933\"", svg);
        // The points marker is written last: a circle at the branch start, filled with the lit
        // colour.
        Assert.EndsWith("<circle cx=\"33\" cy=\"50\" r=\"7.5\" fill=\"#cccc44\" stroke=\"#eeee66\" stroke-width=\"1\"/>", svg);

        var edit = SvgGeometryWriter.Write(CellGeometryProducer.TurnoutSwitch(isRight: false, CellRenderContext.EditDefault(100)));
        // In edit mode the branch uses the plain rail colour and the marker is filled blue.
        Assert.Contains("<path d=\"M33,50 Q50,50 100,0\" stroke=\"#c0c0c0\"", edit);
        Assert.Contains("fill=\"#4488cc\" stroke=\"#6ab0ff\"", edit);
    }
}
