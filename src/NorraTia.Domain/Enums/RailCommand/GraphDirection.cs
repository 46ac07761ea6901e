namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Direction along a graph edge.
/// </summary>
public enum GraphDirection
{
    Forward = 0
}
