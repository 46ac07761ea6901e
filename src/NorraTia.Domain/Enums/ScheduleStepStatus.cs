namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of the current step of a train schedule.
/// </summary>
public enum ScheduleStepStatus
{

}
