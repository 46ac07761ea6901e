namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Type of a node in the derived topology.
/// </summary>
public enum TopologyNodeType
{
    Junction = 0,
    Turnout = 1,
    BufferStop = 2,
    Crossing = 3
}
