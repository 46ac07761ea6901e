namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Kind of move in a graph switching puzzle.
/// </summary>
public enum GraphPuzzleMoveType
{
    Move = 0,
    Couple = 1,
    Uncouple = 2
}
