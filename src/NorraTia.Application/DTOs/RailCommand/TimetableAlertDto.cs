/*
 * Carries one train's timetable alert: scheduled time against current operations time, with
 * message, type and severity as strings, all required at construction.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class TimetableAlertDto
{
    public required string AlertType { get; init; }
    public required string TrainName { get; init; }
    public required TimeSpan ScheduledTime { get; init; }
    public required TimeSpan CurrentOpsTime { get; init; }
    public required string Message { get; init; }
    public required string Severity { get; init; }
}
