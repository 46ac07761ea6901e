namespace NorraTia.Domain.RailCommand.CellConnections;

/// <summary>
/// Connection table for cell-to-cell junction grid. 8 directions: SW/S/SE/W/E/NW/N/NE.
/// </summary>
public static class ConnectionTable
{
    /// <summary>
    /// Adding 4 steps half-way round the 8 directions, so each direction maps to its reverse and
    /// applying it twice gives the original.
    /// </summary>
    public static CellDirection Opposite(CellDirection dir) => (CellDirection)(((int)dir + 4) % 8);

    /// <summary>
    /// Turns a direction by the given number of 45-degree steps, wrapping past 7 back to 0; for
    /// example 6 rotated by 3 gives (6 + 3) % 8 = 1.
    /// </summary>
    public static CellDirection Rotate(CellDirection dir, int orientation) => (CellDirection)(((int)dir + orientation) % 8);

    /// <summary>Grid offset for a cell in the given direction.</summary>
    public static (int Dx, int Dy) DirectionOffset(CellDirection dir) => dir switch
    {
        CellDirection.E => (1, 0),
        CellDirection.NE => (1, -1),
        CellDirection.N => (0, -1),
        CellDirection.NW => (-1, -1),
        CellDirection.W => (-1, 0),
        CellDirection.SW => (-1, 1),
        CellDirection.S => (0, 1),
        CellDirection.SE => (1, 1),
        _ => (0, 0),
    };
}
