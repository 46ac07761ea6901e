namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Action of a session command.
/// </summary>
public enum SessionCommandAction
{
    Start = 0,
    End = 1,
    Pause = 2,
    Resume = 3
}
