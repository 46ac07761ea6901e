using System.Collections.Generic;
using NorraTia.Application.RailCommand.CellRendering;

namespace NorraTia.RailCommand.Rendering;

/// <summary>
/// A resolved stroke/fill/dash record — pure data, opacity is baked into the hex.
/// A record, not a tuple, so the render point consumes named members.
/// </summary>
public sealed record CellStyle(string Hex, int StrokeWidth, bool Dashed = false, string? RingHex = null);

/// <summary>
/// Maps (role, variant) to a style. A variant without its own entry falls back to the role's
/// normal entry; a role with neither throws on Resolve and reports false on Covers.
/// </summary>
public static class CellStylePalette
{
    /// <summary>
    /// Frog, KissingOuter, Branch, BranchOuter and PointRail have no Normal entry, so Resolve
    /// throws for them with Normal or any unlisted variant. Tie, Bumper, EndDot and Unknown have
    /// only Normal, so an Occupied request for them falls back to it.
    /// </summary>
    private static readonly Dictionary<(GeometryRole Role, RoleVariant Variant), CellStyle> Default = new()
    {
        [(GeometryRole.RailOuter, RoleVariant.Normal)] = new("#c0c0c0", 3),
        [(GeometryRole.RailOuter, RoleVariant.Occupied)] = new("#cc4444", 3),
        [(GeometryRole.RailInner, RoleVariant.Normal)] = new("#888", 1),
        [(GeometryRole.RailInner, RoleVariant.Occupied)] = new("#993333", 1),
        [(GeometryRole.Tie, RoleVariant.Normal)] = new("#8B7355", 2),
        [(GeometryRole.Bumper, RoleVariant.Normal)] = new("#cc4444", 3),
        [(GeometryRole.EndDot, RoleVariant.Normal)] = new("#cc4444", 0),
        [(GeometryRole.Unknown, RoleVariant.Normal)] = new("#555", 1, Dashed: true),
        // turnout geometry: configure, active and inactive variants
        [(GeometryRole.Frog, RoleVariant.Configure)] = new("#c0c0c0", 3),
        [(GeometryRole.Frog, RoleVariant.Active)] = new("#44cc44", 3),
        [(GeometryRole.Frog, RoleVariant.Inactive)] = new("#555", 3),
        [(GeometryRole.KissingOuter, RoleVariant.Configure)] = new("#888", 1),
        [(GeometryRole.KissingOuter, RoleVariant.Active)] = new("#339933", 1),
        [(GeometryRole.KissingOuter, RoleVariant.Inactive)] = new("#444", 1),
        [(GeometryRole.Branch, RoleVariant.Configure)] = new("#c0c0c0", 3),
        [(GeometryRole.Branch, RoleVariant.Active)] = new("#cccc44", 3),
        [(GeometryRole.Branch, RoleVariant.Inactive)] = new("#555", 3),
        [(GeometryRole.BranchOuter, RoleVariant.Configure)] = new("#888", 1),
        [(GeometryRole.BranchOuter, RoleVariant.Active)] = new("#999933", 1),
        [(GeometryRole.BranchOuter, RoleVariant.Inactive)] = new("#444", 1),
        [(GeometryRole.PointRail, RoleVariant.PointIdle)] = new("#4488cc", 1, Dashed: false, RingHex: "#6ab0ff"),
        [(GeometryRole.PointRail, RoleVariant.PointClear)] = new("#44cc44", 1, Dashed: false, RingHex: "#66ee66"),
        [(GeometryRole.PointRail, RoleVariant.PointCaution)] = new("#cccc44", 1, Dashed: false, RingHex: "#eeee66")
    };

    /// <summary>
    /// An exact (role, variant) match wins, then the role's Normal entry, and otherwise a
    /// KeyNotFoundException. For example, (Tie, Occupied) returns the Normal tie style.
    /// </summary>
    public static CellStyle Resolve(GeometryRole role, RoleVariant variant)
    {
        if (Default.TryGetValue((role, variant), out var style))
        {
            return style;
        }
        if (Default.TryGetValue((role, RoleVariant.Normal), out var normal))
        {
            return normal;
        }
        throw new KeyNotFoundException($"No style mapped for geometry role {role} — add it to CellStylePalette (parity role-coverage).");
    }

    /// <summary>
    /// This uses the same two lookups as Resolve, so a true result means Resolve will not throw for
    /// that pair.
    /// </summary>
    public static bool Covers(GeometryRole role, RoleVariant variant) => Default.ContainsKey((role, variant)) || Default.ContainsKey((role, RoleVariant.Normal));
}
