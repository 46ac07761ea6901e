namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How the next schedule is chosen among successors.
/// </summary>
public enum ScheduleSuccessorSelectionMode
{

}
