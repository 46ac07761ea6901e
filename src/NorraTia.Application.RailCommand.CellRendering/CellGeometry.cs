namespace NorraTia.Application.RailCommand.CellRendering;

/// <summary>
/// Container for the geometry primitives of a cell.
/// </summary>
public sealed record CellGeometry(IReadOnlyList<GeometryPrimitive> Primitives)
{
    /// <summary>
    /// Shared instance for a cell with no shapes to draw. Equality compares the list by reference.
    /// </summary>
    public static readonly CellGeometry Empty = new([]);
}
