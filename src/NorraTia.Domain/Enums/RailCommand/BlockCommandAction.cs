namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Action of a block command.
/// </summary>
public enum BlockCommandAction
{
    Occupy = 0,
    Release = 1
}
