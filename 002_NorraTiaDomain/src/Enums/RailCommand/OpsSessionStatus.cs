namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of an operating session.
/// </summary>
public enum OpsSessionStatus
{
    Configuring = 0,
    Running = 1,
    Paused = 2,
    Completed = 3,
    Active = 4,
    Closed = 5
}
