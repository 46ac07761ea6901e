namespace NorraTia.Application.Interfaces;

/// <summary>
/// Immutable request for appending one row to a timetable.
/// </summary>
public sealed record AutoTrainTimetableAddRequest(
    string Label,
    DateTime FireTime,
    AutoTrainScheduleRecurrence Recurrence,
    AutoTrainTimetableIntentDto Intent);
