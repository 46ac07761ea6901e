namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Occupancy of a block as shown on a panel.
/// </summary>
public enum BlockOccupancy
{
    Occupied = 0,
    Reserved = 1,
    Clear = 2,
    Unoccupied = 3
}
