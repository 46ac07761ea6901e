namespace NorraTia.RailCommand.Contracts;

/// <summary>
/// Wall-clock and realtime identity attached to a movement request. This carries scheduler
/// metadata only; it must not contain simulation results or command authority. The field is
/// nullable on AutoTrainMovementIntent so a non-schedule prime move omits the object
/// entirely. TrainPilot remains an optional direct-control role outside this object.
/// </summary>
public sealed record AutoTrainScheduleContext
{
    /// <summary>
    /// Schedule identity. TimeKeeper is the optional generalized role that may own this
    /// identity; its absence, like TrainPilot absence, does not disable the service.
    /// </summary>
    public required string ScheduleId { get; init; }

    /// <summary>
    /// Timetable slot or departure identity. Multiple slots may be stored hours in advance.
    /// </summary>
    public string TimetableSlotId { get; init; } = string.Empty;
}
