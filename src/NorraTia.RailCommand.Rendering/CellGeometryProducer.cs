/*
 * Builds per-cell track drawings as line, quadratic Bézier, circle and rectangle primitives, each
 * tagged with a geometry role and a role variant for later styling. TrackGeometry reads cell size
 * and block occupancy from the context and dispatches on a template code to a builder.
 * TurnoutSwitch is a separate entry point that also reads the turnout position and mode. Every
 * length is a fraction of the cell size, so drawings scale with it.
 */
using System.Collections.Generic;
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.RailCommand.Rendering;

/// <summary>Produces device-neutral typed-primitive geometry per template code.</summary>
public static class CellGeometryProducer
{
    public static CellGeometry TrackGeometry(string code, CellRenderContext ctx)
    {
        var s = ctx.CellSize;
        var mid = s / 2f;
        var railGauge = s * 0.10f;
        var tieSpacing = s * 0.25f;
        var tieHalf = s * 0.15f;
        // Occupancy only recolours the rails; ties, bumper and end dot are always built with the
        // Normal variant.
        var roleVariant = ctx.BlockOccupancy == BlockOccupancy.Occupied ? RoleVariant.Occupied : RoleVariant.Normal;
        // Any unmatched code, including null, falls to the discard arm and gets the placeholder
        // box.
        return code switch
        {
            "straight" => Straight(s, mid, railGauge, tieSpacing, tieHalf, roleVariant),
            "curve" => Curve(s, mid, s / 2f, roleVariant),
            "curve-narrow" => Curve(s, mid, s * 0.75f, roleVariant),
            "stub" => Stub(s, mid, railGauge, tieSpacing, tieHalf, roleVariant),
            _ => Unknown(s)
        };
    }

    private static CellGeometry Straight(float s, float mid, float railGauge, float tieSpacing, float tieHalf, RoleVariant v)
    {
        // Rails overrun both cell edges by 22% of the cell, so for s = 40 they span x = -8.8 to
        // 48.8.
        var bleed = s * 0.22f;
        var prims = new List<GeometryPrimitive>
        {
            new LinePrimitive(GeometryRole.RailOuter, v, -bleed, mid, s + bleed, mid),
            new LinePrimitive(GeometryRole.RailInner, v, -bleed, mid - railGauge, s + bleed, mid - railGauge),
            new LinePrimitive(GeometryRole.RailInner, v, -bleed, mid + railGauge, s + bleed, mid + railGauge)
        };
        // Ties start one spacing in and stop before the far edge: for s = 40 the spacing is 10, so
        // ties sit at 10, 20 and 30 but not 40.
        for (float cx = tieSpacing; cx < s; cx += tieSpacing)
        {
            prims.Add(new LinePrimitive(GeometryRole.Tie, RoleVariant.Normal, cx, mid - tieHalf, cx, mid + tieHalf));
        }
        return new CellGeometry(prims);
    }

    /// <summary>
    /// The curve runs from the left edge midpoint to the top-right corner (s, 0), with its control
    /// point at (controlX, mid). The side rails start ±halfGauge off the centre line. At the corner
    /// they are shifted by 0.71 × halfGauge on both axes, about 1/√2, to keep the gauge along the
    /// diagonal.
    /// </summary>
    private static CellGeometry Curve(float s, float mid, float controlX, RoleVariant v)
    {
        var bleed = s * 0.22f;
        var halfGauge = s * 0.10f;
        return new CellGeometry(new GeometryPrimitive[]
        {
            new QuadBezierPrimitive(GeometryRole.RailOuter, v, -bleed, mid, controlX, mid, s, 0f),
            new QuadBezierPrimitive(GeometryRole.RailInner, v, -bleed, mid - halfGauge, controlX, mid - halfGauge, s - halfGauge * 0.71f, -halfGauge * 0.71f),
            new QuadBezierPrimitive(GeometryRole.RailInner, v, -bleed, mid + halfGauge, controlX, mid + halfGauge, s + halfGauge * 0.71f, halfGauge * 0.71f)
        });
    }

    /// <summary>
    /// The stub stops at the cell centre. Ties use the same loop bounded by endX, so s = 40 gives
    /// only the tie at 10. A bumper 0.34 × s tall and an end dot of radius 0.07 × s mark the end.
    /// </summary>
    private static CellGeometry Stub(float s, float mid, float railGauge, float tieSpacing, float tieHalf, RoleVariant v)
    {
        var bleed = s * 0.22f;
        var endX = mid;
        var prims = new List<GeometryPrimitive>
        {
            new LinePrimitive(GeometryRole.RailOuter, v, -bleed, mid, endX, mid),
            new LinePrimitive(GeometryRole.RailInner, v, -bleed, mid - railGauge, endX, mid - railGauge),
            new LinePrimitive(GeometryRole.RailInner, v, -bleed, mid + railGauge, endX, mid + railGauge)
        };
        for (float cx = tieSpacing; cx < endX; cx += tieSpacing)
        {
            prims.Add(new LinePrimitive(GeometryRole.Tie, RoleVariant.Normal, cx, mid - tieHalf, cx, mid + tieHalf));
        }
        prims.Add(new LinePrimitive(GeometryRole.Bumper, RoleVariant.Normal, endX, mid - s * 0.17f, endX, mid + s * 0.17f));
        prims.Add(new CirclePrimitive(GeometryRole.EndDot, RoleVariant.Normal, endX, mid, s * 0.07f));
        return new CellGeometry(prims);
    }

    /// <summary>
    /// Turnout geometry: ties, the through rails, the branch arc and a point marker at the
    /// branch origin. In operate mode the set route is drawn active and the other inactive;
    /// in configure mode both are drawn in the configure variant.
    /// </summary>
    /// <param name="isRight">Right-hand turnout (the branch ends at the bottom corner, otherwise the top).</param>
    public static CellGeometry TurnoutSwitch(bool isRight, CellRenderContext ctx)
    {
        float s = ctx.CellSize;
        var mid = s / 2f;
        var bleed = s * 0.22f;
        var railGauge = s * 0.10f;
        var tieSpacing = s * 0.25f;
        var tieHalf = s * 0.15f;
        var controlX = s * 0.33f;
        var endX = s;
        // isRight sends the branch to y = s, otherwise to y = 0. sign flips which side the offset
        // branch rails fall on.
        var endY = isRight ? s : 0f;
        var pointRailOffset = railGauge;
        var sign = isRight ? 1f : -1f;

        var straightSet = ctx.TurnoutState == TurnoutPosition.ClosedNormal;
        var curveSet = ctx.TurnoutState == TurnoutPosition.ClosedReversed;
        var unknown = ctx.TurnoutState == TurnoutPosition.PositionUnknown;
        var operate = ctx.IsOperateMode;
        // Configure mode ignores the turnout state. In operate mode each route is Active only when
        // its own closed position is set, so an unknown position leaves both Inactive.
        var frogRole = operate ? (straightSet ? RoleVariant.Active : RoleVariant.Inactive) : RoleVariant.Configure;
        var curveRole = operate ? (curveSet ? RoleVariant.Active : RoleVariant.Inactive) : RoleVariant.Configure;
        // Unknown position shows caution in either mode. In configure mode a known position always
        // gives PointIdle.
        var pointRole = unknown
            ? RoleVariant.PointCaution
            : operate && straightSet ? RoleVariant.PointClear
                : operate && curveSet ? RoleVariant.PointCaution
                    : RoleVariant.PointIdle;

        var prims = new List<GeometryPrimitive>();
        // 1) Ties.
        for (float cx = tieSpacing; cx < s; cx += tieSpacing)
        {
            prims.Add(new LinePrimitive(GeometryRole.Tie, RoleVariant.Normal, cx, mid - tieHalf, cx, mid + tieHalf));
        }

        // 2) The through route.
        prims.Add(new LinePrimitive(GeometryRole.Frog, frogRole, -bleed, mid, s + bleed, mid));
        prims.Add(new LinePrimitive(GeometryRole.KissingOuter, frogRole, -bleed, mid - railGauge, s + bleed, mid - railGauge));
        prims.Add(new LinePrimitive(GeometryRole.KissingOuter, frogRole, -bleed, mid + railGauge, s + bleed, mid + railGauge));

        // 3) The branch arc.
        prims.Add(new QuadBezierPrimitive(GeometryRole.Branch, curveRole, controlX, mid, mid, mid, endX, endY));
        prims.Add(new QuadBezierPrimitive(GeometryRole.BranchOuter, curveRole, controlX, mid - sign * pointRailOffset, mid, mid - sign * pointRailOffset, endX - sign * pointRailOffset * 0.71f, endY - sign * pointRailOffset * 0.71f));
        prims.Add(new QuadBezierPrimitive(GeometryRole.BranchOuter, curveRole, controlX, mid + sign * pointRailOffset, mid, mid + sign * pointRailOffset, endX + sign * pointRailOffset * 0.71f, endY + sign * pointRailOffset * 0.71f));

        // 4) The point marker at the branch origin.
        prims.Add(new CirclePrimitive(GeometryRole.PointRail, pointRole, controlX, mid, s * 0.075f));
        return new CellGeometry(prims);
    }

    /// <summary>
    /// Fallback is a single rectangle covering the whole cell.
    /// </summary>
    private static CellGeometry Unknown(float s)
    {
        return new CellGeometry(new GeometryPrimitive[]
        {
            new RectPrimitive(GeometryRole.Unknown, RoleVariant.Normal, 0f, 0f, s, s)
        });
    }
}
