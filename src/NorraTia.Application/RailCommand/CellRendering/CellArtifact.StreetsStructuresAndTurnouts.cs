/*
 * Builds inline SVG markup for a single grid cell: street surfaces and junctions, road and rail
 * bridges, tunnels, and turnouts. Each private renderer receives the cell size s and its centre
 * mid (s/2). It appends elements to a StringBuilder in paint order, so later elements cover
 * earlier ones, and wraps the text in a MarkupString. RenderStructure and RenderTurnout read
 * CellSize from the CellRenderContext, compute mid, and dispatch on a code string; unknown codes
 * get a dashed outline of the cell. Track geometry and left/right turnouts go through
 * CellGeometryProducer and SvgGeometryWriter instead of being built here. No renderer keeps state
 * between calls, so they can be called in any order.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.RailCommand.Rendering;

namespace NorraTia.Application.RailCommand.CellRendering;

/// <summary>
/// Renders edited-cell artifacts (track variants, turnouts, structures) as inline SVG markup.
/// </summary>
public static partial class CellArtifact
{
    // ─── Street surface ──────────────────────────────────────────────────

    private static MarkupString RenderStreetCurve(float s, float mid)
    {
        // Outer road edges run in from the left edge, bend around the centre and leave through the
        // bottom edge. The path is not closed with Z; SVG filling closes it implicitly back to the
        // start point.
        var content = new StringBuilder();
        // r is half the road width 0.44s: for s=40, r=8.8 and mid=20, so the road band spans 11.2
        // to 28.8 on both the left and bottom edges.
        var r=s*0.44f/2f;
        var d=$"M0,{F(mid-r)} L{F(mid-r)},{F(mid-r)} Q{F(mid+r)},{F(mid-r)} {F(mid+r)},{F(mid+r)} L{F(mid+r)},{F(s)} L{F(mid-r)},{F(s)} L{F(mid-r)},{F(mid+r)} Q{F(mid-r)},{F(mid+r)} {F(-r)},{F(mid+r)}";
        content.Append($"<path d=\"{d}\" fill=\"#3a3a3a\" stroke=\"#666\" stroke-width=\"1\"/>");
        // The dashed centre line is a quadratic from the left-edge centre to the bottom-edge
        // centre, with its control point at the cell centre. Dashes are 12% of s with 8% gaps,
        // which is 4.8 and 3.2 for s=40.
        content.Append($"<path d=\"{$"M0,{F(mid)} Q{F(mid)},{F(mid)} {F(mid)},{F(s)}"}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.12f)},{F(s*0.08f)}\" fill=\"none\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetLeft(float s, float mid)
    {
        // Builds a horizontal road with a stub up to the top edge. The stub box is appended after
        // the horizontal fill, so it paints over it. The dashed line then runs from the top edge
        // down to the centre.
        var content = new StringBuilder();
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadFillH(content, s, mid);
        // For s=40 the box arguments are 11.2, 0, 17.6, 28.8. The box stops at mid+hw, the lower
        // edge of the horizontal road band.
        AppendRoadBox(content, mid-hw, 0, roadW, mid+hw);
        content.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(mid)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.12f)},{F(s*0.08f)}\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetRight(float s, float mid)
    {
        // Vertical mirror of RenderStreetLeft: the stub and its dashed line run from the centre to
        // the bottom edge instead of the top.
        var content = new StringBuilder();
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadFillH(content, s, mid);
        // For s=40 the box arguments are 11.2, 11.2, 17.6, 28.8. s-(mid-hw) makes the box reach
        // exactly to the bottom edge.
        AppendRoadBox(content, mid-hw, mid-hw, roadW, s-(mid-hw));
        content.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid)}\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.12f)},{F(s*0.08f)}\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetY(float s, float mid)
    {
        // The fork uses a narrower road (0.32s). For s=40, roadW=12.8 and hw=6.4, so the polygon
        // runs (0,13.6) → (20,13.6) → (40,6.4) → (40,12.8) → (26.4,20) → (40,27.2) → (40,33.6) →
        // (20,26.4) → (0,26.4). That leaves two openings on the right edge, at 6.4–12.8 and
        // 27.2–33.6.
        var content = new StringBuilder();
        var roadW=s*0.32f;
        var hw=roadW/2f;
        // Fork shape: main road splits into two branches
        content.Append($"<path d=\"M0,{F(mid-hw)} L{F(mid)},{F(mid-hw)} L{F(s)},{F(hw)} L{F(s)},{F(roadW)} L{F(mid+hw)},{F(mid)} L{F(s)},{F(s-roadW)} L{F(s)},{F(s-hw)} L{F(mid)},{F(mid+hw)} L0,{F(mid+hw)} Z\" fill=\"#3a3a3a\" stroke=\"#666\" stroke-width=\"1\"/>");
        // Main center line
        content.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(mid)}\" y2=\"{F(mid)}\" stroke=\"#cccc44\" stroke-width=\"1.2\"/>");
        // Two branch lines at different angles
        content.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(s*0.25f)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.1f)},{F(s*0.07f)}\"/>");
        // The branch lines end at y=0.25s and y=0.75s (10 and 30 for s=40), inside the two
        // right-edge openings of the fork polygon.
        content.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(s*0.75f)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.1f)},{F(s*0.07f)}\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetTriple(float s, float mid)
    {
        // Produces the same markup as RenderStreetJunction. Both road fills are drawn, then a
        // roadW square centred on the cell is painted over their overlap.
        var content = new StringBuilder();
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadFillH(content, s, mid);
        AppendRoadFillV(content, s, mid);
        AppendRoadBox(content, mid-hw, mid-hw, roadW, roadW);
        return new MarkupString(content.ToString());
    }

    // ─── Street junction variants ─────────────────────────────────────────

    private static MarkupString RenderStreetSwitch(float s, float mid)
    {
        // Horizontal road with one solid diagonal stroke across the central road square. For s=40
        // it runs from (11.2,11.2) to (28.8,28.8). The fill is appended before roadW is computed;
        // the values do not depend on each other.
        var content = new StringBuilder();
        AppendRoadFillH(content, s, mid);
        var roadW=s*0.44f;
        var hw=roadW/2f;
        content.Append($"<line x1=\"{F(mid-hw)}\" y1=\"{F(mid-hw)}\" x2=\"{F(mid+hw)}\" y2=\"{F(mid+hw)}\" stroke=\"#cccc44\" stroke-width=\"2\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetJunction(float s, float mid)
    {
        // Four-way junction: vertical and horizontal fills, then the centre box covering the
        // crossing. The markup matches RenderStreetTriple.
        var content = new StringBuilder();
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadFillH(content, s, mid);
        AppendRoadFillV(content, s, mid);
        AppendRoadBox(content, mid-hw, mid-hw, roadW, roadW);
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetJunctionDouble(float s, float mid)
    {
        // Two parallel horizontal roads joined by a vertical connector. The narrower width 0.28s
        // is used so the two roads fit inside one cell.
        var content = new StringBuilder();
        var roadW=s*0.28f;
        var hw=roadW/2f;
        // For s=40, dh=11.2, dk=28.8 and hw=5.6. The two road bands therefore cover y 5.6–16.8 and
        // 23.2–34.4, with a gap of 6.4 between them.
        var dh=s*0.28f;
        var dk=s*0.72f;
        content.Append($"<rect x=\"0\" y=\"{F(dh-hw)}\" width=\"{F(s)}\" height=\"{F(roadW)}\" fill=\"#3a3a3a\" stroke=\"#666\" stroke-width=\"1\"/>");
        content.Append($"<line x1=\"0\" y1=\"{F(dh)}\" x2=\"{F(s)}\" y2=\"{F(dh)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.1f)},{F(s*0.07f)}\"/>");
        content.Append($"<rect x=\"0\" y=\"{F(dk-hw)}\" width=\"{F(s)}\" height=\"{F(roadW)}\" fill=\"#3a3a3a\" stroke=\"#666\" stroke-width=\"1\"/>");
        // Both dashed lines are appended before the connector, so its fill covers them where it
        // crosses. The connector height dk-dh+roadW (17.6+11.2=28.8 for s=40) spans from the top
        // edge of the upper band to the bottom edge of the lower band.
        content.Append($"<line x1=\"0\" y1=\"{F(dk)}\" x2=\"{F(s)}\" y2=\"{F(dk)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.1f)},{F(s*0.07f)}\"/>");
        // Vertical connector
        content.Append($"<rect x=\"{F(mid-hw)}\" y=\"{F(dh-hw)}\" width=\"{F(roadW)}\" height=\"{F(dk-dh+roadW)}\" fill=\"#3a3a3a\" stroke=\"#666\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetJunctionLeft(float s, float mid)
    {
        // Vertical road with a branch to the left edge. For s=40 the box arguments are 0, 11.2,
        // 28.8, 17.6, so the box reaches from the left edge to the far side of the vertical road.
        // The centre line here is solid, not dashed.
        var content = new StringBuilder();
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadFillV(content, s, mid);
        AppendRoadBox(content, 0, mid-hw, mid+hw, roadW);
        content.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(mid)}\" y2=\"{F(mid)}\" stroke=\"#cccc44\" stroke-width=\"1.2\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetJunctionRight(float s, float mid)
    {
        // Horizontal mirror of RenderStreetJunctionLeft. The box starts at mid-hw and is
        // s-(mid-hw) long, so it reaches the right edge; the solid line runs from the centre to
        // the right edge.
        var content = new StringBuilder();
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadFillV(content, s, mid);
        AppendRoadBox(content, mid-hw, mid-hw, s-(mid-hw), roadW);
        content.Append($"<line x1=\"{F(mid)}\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"#cccc44\" stroke-width=\"1.2\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetJunctionSingle(float s, float mid)
    {
        // Produces the same markup as RenderStreetLeft: a horizontal road with a dashed stub up to
        // the top edge.
        var content = new StringBuilder();
        AppendRoadFillH(content, s, mid);
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadBox(content, mid-hw, 0, roadW, mid+hw);
        content.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(mid)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.12f)},{F(s*0.08f)}\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetJunctionT(float s, float mid)
    {
        // Same drawing as RenderStreetJunctionSingle, plus a cap strip along the top edge.
        var content = new StringBuilder();
        AppendRoadFillH(content, s, mid);
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadBox(content, mid-hw, 0, roadW, mid+hw);
        // After this line, a cap is drawn at y=0. It is widened by 2 units on each side of the
        // road (roadW+4) and is 3 units tall. These sizes are fixed and do not scale with s.
        content.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(mid)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.12f)},{F(s*0.08f)}\"/>");
        // Cap at the top edge
        content.Append($"<rect x=\"{F(mid-hw-2)}\" y=\"0\" width=\"{F(roadW+4)}\" height=\"{F(3)}\" fill=\"#666\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetPair2(float s, float mid)
    {
        // Two vertical roads, each 0.28s wide, centred at 0.3s and 0.7s. For s=40 they cover x
        // 6.4–17.6 and 22.4–33.6, leaving a 4.8-unit verge between them. No road fill helpers are
        // used.
        var content = new StringBuilder();
        var roadW=s*0.28f;
        var hw=roadW/2f;
        var d1=s*0.3f;
        var d2=s*0.7f;
        content.Append($"<rect x=\"{F(d1-hw)}\" y=\"0\" width=\"{F(roadW)}\" height=\"{F(s)}\" fill=\"#3a3a3a\" stroke=\"#666\" stroke-width=\"1\"/>");
        content.Append($"<line x1=\"{F(d1)}\" y1=\"0\" x2=\"{F(d1)}\" y2=\"{F(s)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.12f)},{F(s*0.08f)}\"/>");
        content.Append($"<rect x=\"{F(d2-hw)}\" y=\"0\" width=\"{F(roadW)}\" height=\"{F(s)}\" fill=\"#3a3a3a\" stroke=\"#666\" stroke-width=\"1\"/>");
        content.Append($"<line x1=\"{F(d2)}\" y1=\"0\" x2=\"{F(d2)}\" y2=\"{F(s)}\" stroke=\"#cccc44\" stroke-width=\"1.2\" stroke-dasharray=\"{F(s*0.12f)},{F(s*0.08f)}\"/>");
        return new MarkupString(content.ToString());
    }

    // ─── Street structures ──────────────────────────────────────────────────

    private static MarkupString RenderStreetBridgeRailroad(float s, float mid)
    {
        // Rail line crossing a horizontal road. The track is a thick centre stroke at x=mid plus
        // two thin rails at mid±railW (16.8 and 23.2 for s=40). All three are drawn across the
        // whole cell height after the road fill.
        var content = new StringBuilder();
        AppendRoadFillH(content, s, mid);
        // Bridge: heavy steel structure
        var bridgeColor="#c0c0c0";
        var railW=s*0.08f;
        content.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"{bridgeColor}\" stroke-width=\"2.5\"/>");
        content.Append($"<line x1=\"{F(mid-railW)}\" y1=\"0\" x2=\"{F(mid-railW)}\" y2=\"{F(s)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        content.Append($"<line x1=\"{F(mid+railW)}\" y1=\"0\" x2=\"{F(mid+railW)}\" y2=\"{F(s)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        // Deck block over the road
        var portalH=s*0.44f;
        var portalOff=portalH/2f;
        // The deck block is appended last, so it covers the track lines where they cross the road.
        // For s=40 it is x 12–28, y 11.2–28.8. Its height 0.44s uses the same factor as roadW in
        // the street renderers.
        content.Append($"<rect x=\"{F(mid-railW*2.5f)}\" y=\"{F(mid-portalOff)}\" width=\"{F(railW*5)}\" height=\"{F(portalH)}\" fill=\"#5a4a3a\" stroke=\"#999\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetBridgeVertical(float s, float mid)
    {
        // Vertical road with a portal block at the top and bottom edges. Each portal is 0.1s tall
        // and 0.44s wide, centred on mid (x 11.2–28.8 for s=40).
        var content = new StringBuilder();
        AppendRoadFillV(content, s, mid);
        var bW=s*0.44f;
        var hb=bW/2f;
        var portalH=s*0.1f;
        // Vertical bridge portals
        content.Append($"<rect x=\"{F(mid-hb)}\" y=\"0\" width=\"{F(bW)}\" height=\"{F(portalH)}\" fill=\"#7a6248\" stroke=\"#999\" stroke-width=\"1\"/>");
        content.Append($"<rect x=\"{F(mid-hb)}\" y=\"{F(s-portalH)}\" width=\"{F(bW)}\" height=\"{F(portalH)}\" fill=\"#7a6248\" stroke=\"#999\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderStreetRailroadCrossing(float s, float mid)
    {
        // Both road fills and the centre box are drawn first. The corner-to-corner X at 70%
        // opacity and the red centre marker then lie on top. The marker radius is 0.08s, or 3.2
        // for s=40.
        var content = new StringBuilder();
        // Roads in both directions
        AppendRoadFillH(content, s, mid);
        AppendRoadFillV(content, s, mid);
        var roadW=s*0.44f;
        var hw=roadW/2f;
        AppendRoadBox(content, mid-hw, mid-hw, roadW, roadW);
        // X pattern on top
        content.Append($"<line x1=\"0\" y1=\"0\" x2=\"{F(s)}\" y2=\"{F(s)}\" stroke=\"#c0c0c0\" stroke-width=\"2\" opacity=\"0.7\"/>");
        content.Append($"<line x1=\"{F(s)}\" y1=\"0\" x2=\"0\" y2=\"{F(s)}\" stroke=\"#c0c0c0\" stroke-width=\"2\" opacity=\"0.7\"/>");
        content.Append($"<circle cx=\"{F(mid)}\" cy=\"{F(mid)}\" r=\"{F(s*0.08f)}\" fill=\"#cc4444\" stroke=\"#fff\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    // ─── Structures (bridges, tunnels) ──────────────────────────────────────

    public static MarkupString RenderStructure(string code, CellRenderContext ctx)
    {
        // A null code matches none of the string constants and, like any unknown code, falls to
        // the dashed outline. The outline covers the whole s×s cell with 3-unit dashes.
        var s = ctx.CellSize;
        var mid = s / 2.0f;
        return code switch
        {
            "bridge"           => RenderBridge(s, mid, ctx),
            "bridge-diagonal"  => RenderBridgeDiagonal(s, mid, ctx),
            "bridge-vertical"  => RenderBridgeVertical(s, mid, ctx),
            "tunnel"           => RenderTunnel(s, mid, ctx),
            "tunnel-entrance"  => RenderTunnelEntrance(s, mid, ctx),
            _                  => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>"),
        };
    }

    private static MarkupString RenderBridge(float s, float mid, CellRenderContext ctx)
    {
        // Horizontal rail bridge. For s=40: deckH=4, railW=4.8, deckY=12.8 and deckW=14.4. deckW
        // is used as the rectangle height, so the deck band spans y 12.8–27.2, centred on mid
        // because 2×0.18s = 0.36s.
        var content = new StringBuilder();
        var bridgeColor="#c0c0c0";
        var portalColor="#7a6248";
        var deckColor="#5a4a3a";
        var railColor="#888";
        // Deck surface
        var deckH=s*0.1f;
        var railW=s*0.12f;
        var deckY=mid-s*0.18f;
        var deckW=s*0.36f;
        // Deck
        content.Append($"<rect x=\"{F(railW)}\" y=\"{F(deckY)}\" width=\"{F(s-railW*2)}\" height=\"{F(deckW)}\" fill=\"{deckColor}\" stroke=\"#999\" stroke-width=\"1.5\" rx=\"1\"/>");
        // Left portal
        content.Append($"<rect x=\"0\" y=\"{F(deckY)}\" width=\"{F(railW)}\" height=\"{F(deckW)}\" fill=\"{portalColor}\" stroke=\"#999\" stroke-width=\"1\"/>");
        // Right portal
        content.Append($"<rect x=\"{F(s-railW)}\" y=\"{F(deckY)}\" width=\"{F(railW)}\" height=\"{F(deckW)}\" fill=\"{portalColor}\" stroke=\"#999\" stroke-width=\"1\"/>");
        // Center track line
        content.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{bridgeColor}\" stroke-width=\"3\"/>");
        // Rail ties
        content.Append($"<line x1=\"0\" y1=\"{F(mid-deckH)}\" x2=\"{F(s)}\" y2=\"{F(mid-deckH)}\" stroke=\"{railColor}\" stroke-width=\"1\"/>");
        // The side rails at mid±deckH (16 and 24 for s=40) lie inside the deck band. They are
        // drawn after the centre line, so they sit on top of it.
        content.Append($"<line x1=\"0\" y1=\"{F(mid+deckH)}\" x2=\"{F(s)}\" y2=\"{F(mid+deckH)}\" stroke=\"{railColor}\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderBridgeDiagonal(float s, float mid, CellRenderContext ctx)
    {
        // Bridge along the diagonal from the bottom-left corner (cx,cy)=(0,s) to the top-right
        // corner (fx,fy)=(s,0).
        var content = new StringBuilder();
        var bridgeColor="#c0c0c0";
        var portalColor="#7a6248";
        var deckColor="#5a4a3a";
        // Deck diagonal band
        var bandWidth=s*0.14f;
        var cx=0f;
        var cy=s;
        var fx=s;
        var fy=0f;
        var dx=bandWidth*0.707f;
        // 0.707 approximates cos 45°. Offsetting by (+dx,+dy) moves perpendicular to the (1,-1)
        // track direction by about bandWidth, so the band is about 2×bandWidth wide. For s=40,
        // dx≈3.96, and the polygon corners extend past the cell corners, for example to
        // (-3.96,36.04).
        var dy=bandWidth*0.707f;
        // Deck surface (band between two corners)
        content.Append($"<polygon points=\"{F(cx-dx)},{F(cy-dy)} {F(cx+dx)},{F(cy+dy)} {F(fx+dx)},{F(fy+dy)} {F(fx-dx)},{F(fy-dy)}\" fill=\"{deckColor}\" stroke=\"#999\" stroke-width=\"1.5\"/>");
        // Left portal panel
        var portalW=s*0.14f;
        var py=0f;
        // The left panel is centred horizontally on x=0 and sits just above the bottom edge: for
        // s=40 it is at (-2.8,34.4), 5.6 square. The right panel's top-left is placed at (s,0).
        content.Append($"<rect x=\"{F(cx-portalW*0.5f)}\" y=\"{F(cy-portalW)}\" width=\"{F(portalW)}\" height=\"{F(portalW)}\" fill=\"{portalColor}\" stroke=\"#999\" stroke-width=\"1\"/>");
        // Right portal panel
        content.Append($"<rect x=\"{F(fx)}\" y=\"{F(py)}\" width=\"{F(portalW)}\" height=\"{F(portalW)}\" fill=\"{portalColor}\" stroke=\"#999\" stroke-width=\"1\"/>");
        // Center track line
        content.Append($"<line x1=\"0\" y1=\"{F(s)}\" x2=\"{F(s)}\" y2=\"0\" stroke=\"{bridgeColor}\" stroke-width=\"3\"/>");
        // Rail ties perpendicular
        var tr=s*0.07f;
        // The two side lines satisfy x+y = s+tr and x+y = s-tr (tr=2.8 for s=40). They run
        // alongside the centre diagonal x+y = s, offset by tr on each axis.
        content.Append($"<line x1=\"{F(tr)}\" y1=\"{F(s)}\" x2=\"{F(s)}\" y2=\"{F(tr)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        content.Append($"<line x1=\"0\" y1=\"{F(s-tr)}\" x2=\"{F(s-tr)}\" y2=\"0\" stroke=\"#888\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderBridgeVertical(float s, float mid, CellRenderContext ctx)
    {
        // The same construction as RenderBridge with x and y swapped. deckY becomes the deck's
        // left edge and deckW its width, so for s=40 the deck is x 12.8–27.2, y 4.8–35.2.
        var content = new StringBuilder();
        var bridgeColor="#c0c0c0";
        var portalColor="#7a6248";
        var deckColor="#5a4a3a";
        var railColor="#888";
        // Deck surface
        var deckH=s*0.1f;
        var railW=s*0.12f;
        var deckY=mid-s*0.18f;
        var deckW=s*0.36f;
        // Deck
        content.Append($"<rect x=\"{F(deckY)}\" y=\"{F(railW)}\" width=\"{F(deckW)}\" height=\"{F(s-railW*2)}\" fill=\"{deckColor}\" stroke=\"#999\" stroke-width=\"1.5\" rx=\"1\"/>");
        // Top portal
        content.Append($"<rect x=\"{F(deckY)}\" y=\"0\" width=\"{F(deckW)}\" height=\"{F(railW)}\" fill=\"{portalColor}\" stroke=\"#999\" stroke-width=\"1\"/>");
        // Bottom portal
        content.Append($"<rect x=\"{F(deckY)}\" y=\"{F(s-railW)}\" width=\"{F(deckW)}\" height=\"{F(railW)}\" fill=\"{portalColor}\" stroke=\"#999\" stroke-width=\"1\"/>");
        // Center track line
        content.Append($"<line x1=\"{F(mid)}\" y1=\"0\" x2=\"{F(mid)}\" y2=\"{F(s)}\" stroke=\"{bridgeColor}\" stroke-width=\"3\"/>");
        // Rail ties
        content.Append($"<line x1=\"{F(mid-deckH)}\" y1=\"0\" x2=\"{F(mid-deckH)}\" y2=\"{F(s)}\" stroke=\"{railColor}\" stroke-width=\"1\"/>");
        content.Append($"<line x1=\"{F(mid+deckH)}\" y1=\"0\" x2=\"{F(mid+deckH)}\" y2=\"{F(s)}\" stroke=\"{railColor}\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderTunnel(float s, float mid, CellRenderContext ctx)
    {
        // Tunnel portal with the track running straight through. For s=40: mouthY=28.8,
        // mouthW=14.4, archH=12 and archX=12.8.
        var content = new StringBuilder();
        var railColor="#c0c0c0";
        var portalColor="#5a5a5a";
        var archColor="#444";
        // Tunnel mouth (arch shape at bottom)
        var mouthY=mid+s*0.22f;
        var mouthW=s*0.36f;
        var archH=s*0.3f;
        var archX=mid-mouthW*0.5f;
        // The path rises from (12.8,28.8) to (12.8,22.8), bends through a quadratic with control
        // point (20,13.2) to (27.2,22.8), and drops back to 28.8. It is left open, so the dark
        // fill is closed along the bottom.
        content.Append($"<path d=\"M{F(archX)},{F(mouthY)} L{F(archX)},{F(mouthY-archH*0.5f)} Q{F(mid)},{F(mouthY-archH*1.3f)} {F(archX+mouthW)},{F(mouthY-archH*0.5f)} L{F(archX+mouthW)},{F(mouthY)}\" stroke=\"{portalColor}\" stroke-width=\"2.5\" fill=\"#2a2a2a\"/>");
        // Portal hatching
        var hatchY=s*0.04f;
        var hatchH=mouthY-archH*0.7f;
        // Hatching starts at 0.08s and steps by 0.12s while below 0.92s. The eighth candidate
        // lands exactly on the limit, so float rounding of the running sum decides whether it is
        // drawn. Each stroke slants 0.06s to the right, from y=0.04s down to mouthY-0.7·archH
        // (20.4 for s=40).
        for (var hx=s*0.08f;hx<s*0.92f;hx+=s*0.12f)
            content.Append($"<line x1=\"{F(hx)}\" y1=\"{F(hatchY)}\" x2=\"{F(hx+s*0.06f)}\" y2=\"{F(hatchH)}\" stroke=\"{archColor}\" stroke-width=\"1\"/>");
        // Continuous track line
        content.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{railColor}\" stroke-width=\"3\"/>");
        // The track lines are appended after the arch and hatching, so the rails stay visible
        // across the portal.
        content.Append($"<line x1=\"0\" y1=\"{F(mid-s*0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid-s*0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        content.Append($"<line x1=\"0\" y1=\"{F(mid+s*0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid+s*0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    private static MarkupString RenderTunnelEntrance(float s, float mid, CellRenderContext ctx)
    {
        // One-sided tunnel mouth on the right half of the cell. For s=40: mouthY=28.8, mouthW=12
        // and mouthX=22.
        var content = new StringBuilder();
        var railColor="#c0c0c0";
        var portalColor="#5a5a5a";
        var archColor="#444";
        // Arch portal at right/bottom (angled). Track enters at midpoint.
        var mouthY=mid+s*0.22f;
        var mouthW=s*0.3f;
        var mouthX=s*0.55f;
        // The outline is unfilled. It rises from (22,28.8) to (22,22.8) and curves through control
        // point (32.8,14.4) to (40,24) on the right edge.
        content.Append($"<path d=\"M{F(mouthX)},{F(mouthY)} L{F(mouthX)},{F(mouthY-mouthW*0.5f)} Q{F(s*0.82f)},{F(mouthY-mouthW*1.2f)} {F(s)},{F(mouthY-mouthW*0.4f)}\" stroke=\"{portalColor}\" stroke-width=\"2.5\" fill=\"none\"/>");
        // Tunnel wall (left)
        content.Append($"<line x1=\"{F(mouthX)}\" y1=\"{F(mouthY-mouthW*0.5f)}\" x2=\"{F(mouthX)}\" y2=\"{F(mouthY)}\" stroke=\"{portalColor}\" stroke-width=\"2.5\"/>");
        // The floor line runs along mouthY from the wall to the right edge, closing the bottom of
        // the mouth.
        content.Append($"<line x1=\"{F(mouthX)}\" y1=\"{F(mouthY)}\" x2=\"{F(s)}\" y2=\"{F(mouthY)}\" stroke=\"{portalColor}\" stroke-width=\"2\"/>");
        // Hatching
        for (var hx=mouthX+s*0.04f;hx<s*0.92f;hx+=s*0.1f)
            content.Append($"<line x1=\"{F(hx)}\" y1=\"{F(s*0.05f)}\" x2=\"{F(hx+s*0.05f)}\" y2=\"{F(mouthY-mouthW*0.6f)}\" stroke=\"{archColor}\" stroke-width=\"1\"/>");
        // Track
        content.Append($"<line x1=\"0\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(mid)}\" stroke=\"{railColor}\" stroke-width=\"3\"/>");
        // The hatching before this line starts at mouthX+0.04s = 0.59s and steps by 0.1s below
        // 0.92s. That gives four strokes at 0.59s, 0.69s, 0.79s and 0.89s for any positive s. The
        // track lines are drawn after it, so they cross over the hatching.
        content.Append($"<line x1=\"0\" y1=\"{F(mid-s*0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid-s*0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        content.Append($"<line x1=\"0\" y1=\"{F(mid+s*0.08f)}\" x2=\"{F(s)}\" y2=\"{F(mid+s*0.08f)}\" stroke=\"#888\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }

    // ─── Track geometry ─────────────────────────────────────────────────

    public static MarkupString RenderTrackGeometry(string code, CellRenderContext ctx)
        => new MarkupString(SvgGeometryWriter.Write(CellGeometryProducer.TrackGeometry(code, ctx)));

    // ─── Turnout renderers ───────────────────────────────────────────────

    public static MarkupString RenderTurnout(string code, CellRenderContext ctx)
    {
        // s and mid are used only by the renderers that build strings here. The switch-style codes
        // pass just the context to RenderTurnoutSwitch. A null code falls to the dashed outline,
        // as in RenderStructure.
        var s = ctx.CellSize;
        var mid = s / 2.0f;
        return code switch
        {
            "turnout-left"       => RenderTurnoutSwitch(isRight: false, ctx),
            "turnout-right"      => RenderTurnoutSwitch(isRight: true, ctx),
            "turnout-wye"        => RenderWye(s, mid, ctx),
            "turnout-three-way"  => RenderThreeWay(s, mid, ctx),
            "switch"             => RenderTurnoutSwitch(isRight: false, ctx), // same as turnout-left
            "special-switch"     => RenderTurnoutSwitch(isRight: false, ctx), // same as turnout-left
            "switch-crossover"   => RenderSwitchCrossover(s, mid, ctx),
            "turntable"          => RenderTurntable(s, mid, ctx),
            "transfer-table"     => RenderTransferTable(s, mid, ctx),
            _                    => new MarkupString($"<rect width=\"{s}\" height=\"{s}\" fill=\"none\" stroke=\"#555\" stroke-dasharray=\"3,3\"/>"),
        };
    }

    /// <summary>
    /// Turnout switch drawn from the shared cell geometry.
    /// </summary>
    private static MarkupString RenderTurnoutSwitch(bool isRight, CellRenderContext ctx)
        => new MarkupString(SvgGeometryWriter.Write(CellGeometryProducer.TurnoutSwitch(isRight, ctx)));

    private static MarkupString RenderWye(float s, float mid, CellRenderContext ctx)
    {
        // For s=40, tw=8.8, so the trunk runs from x=-8.8, outside the left edge, to the junction
        // point at x=13.2 (0.33s). Both branches start from that point.
        var content = new StringBuilder();
        var tw=s*0.22f;
        var isNormal=ctx.TurnoutState == TurnoutPosition.Normal;
        var isReverse=ctx.TurnoutState == TurnoutPosition.Reverse;
        var opMode=ctx.IsOperateMode;
        // Main trunk (west segment)
        var mainColor=opMode ? "#888" : "#c0c0c0";
        content.Append($"<line x1=\"{F(-tw)}\" y1=\"{F(mid)}\" x2=\"{F(s * 0.33f)}\" y2=\"{F(mid)}\" stroke=\"{mainColor}\" stroke-width=\"3\"/>");
        // Branch 1 (junction to northeast)
        var b1Color=opMode & isNormal ? "#44cc44" : opMode && !isNormal ? "#555" : "#c0c0c0";
        content.Append($"<line x1=\"{F(s * 0.33f)}\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"0\" stroke=\"{b1Color}\" stroke-width=\"2.5\"/>");
        // Branch 2 (junction to southeast)
        var b2Color=opMode & isReverse ? "#cccc44" : opMode && !isReverse ? "#555" : "#c0c0c0";
        content.Append($"<line x1=\"{F(s * 0.33f)}\" y1=\"{F(mid)}\" x2=\"{F(s)}\" y2=\"{F(s)}\" stroke=\"{b2Color}\" stroke-width=\"2.5\"/>");
        // Dot
        var dotR=s*0.075f;
        // The dot follows the lit branch: green for Normal, yellow for Reverse, #555 for any other
        // state in operate mode, and #4488cc outside operate mode.
        var dotColor=opMode & isNormal ? "#44cc44" : opMode & isReverse ? "#cccc44" : opMode ? "#555" : "#4488cc";
        // The dot is appended last so it covers the point where the trunk and both branches meet.
        // Its outline colour is produced from dotColor by LightenColor.
        content.Append($"<circle cx=\"{F(s * 0.33f)}\" cy=\"{F(mid)}\" r=\"{F(dotR)}\" fill=\"{dotColor}\" stroke=\"{LightenColor(dotColor)}\" stroke-width=\"1\"/>");
        return new MarkupString(content.ToString());
    }
}
