namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Status of a move in a switch list.
/// </summary>
public enum SwitchMoveStatus
{
    Pending = 0,
    InProgress = 1,
    Completed = 2,
    Skipped = 3
}
