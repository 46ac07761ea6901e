namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// End of a block: A (0) or B (1).
/// </summary>
public enum BlockEnd
{
    A = 0,
    B = 1
}
