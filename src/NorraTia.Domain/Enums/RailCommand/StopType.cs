namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of stop in a timetable entry.
/// </summary>
public enum StopType
{

}
