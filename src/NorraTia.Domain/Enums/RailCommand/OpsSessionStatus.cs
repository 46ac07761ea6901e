namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of an operating session. OpsSession sets Running and Completed; the readers
/// that ask for an active or a closed session name those same states Active and Closed.
/// </summary>
public enum OpsSessionStatus
{
    Configuring = 0,
    Running = 1,
    Paused = 2,
    Completed = 3,
    Active = Running,
    Closed = Completed
}
