namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Priority of a train in a timetable.
/// </summary>
public enum TrainPriority
{

}
