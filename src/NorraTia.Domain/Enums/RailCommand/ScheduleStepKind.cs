namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of step in a train schedule.
/// </summary>
public enum ScheduleStepKind
{
    Unknown = 0,
    MoveTo = 1,
    WaitAt = 2,
    SetSpeed = 3,
    Stop = 4
}
