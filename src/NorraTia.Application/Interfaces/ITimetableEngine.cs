/*
 * Drives a Timetable per layout. Load it under a layout id, control it with Start, Pause and Stop,
 * and advance it with Tick using a caller-supplied simulation time rather than a clock. Actual
 * departure and arrival times, delays and platform assignments are recorded per entry id.
 */
namespace NorraTia.Application.Interfaces;

public interface ITimetableEngine
{
    void LoadTimetable(Guid layoutId, Timetable timetable);
    void UnloadTimetable(Guid layoutId);
    Timetable GetTimetable(Guid layoutId);
    void Start(Guid layoutId);
    void Pause(Guid layoutId);
    void Stop(Guid layoutId);
    TimetableTickResult Tick(Guid layoutId, DateTime simulationTime);
    /// <summary>
    /// Due departures and arrivals are selected over a caller-given from/to time window.
    /// </summary>
    IReadOnlyList<TimetableEntry> GetDueDepartures(Guid layoutId, DateTime from, DateTime to);
    IReadOnlyList<TimetableEntry> GetDueArrivals(Guid layoutId, DateTime from, DateTime to);
    void RecordDeparture(Guid layoutId, Guid entryId, DateTime actualTime);
    void RecordArrival(Guid layoutId, Guid entryId, DateTime actualTime);
    /// <summary>
    /// propagate defaults to true, and the call returns a list of entry ids.
    /// </summary>
    IReadOnlyList<Guid> AddDelay(Guid layoutId, Guid entryId, TimeSpan delay, bool propagate = true);
    IReadOnlyList<TimetableEntryStatus> GetAllStatuses(Guid layoutId);
    TimetableEntryStatus GetEntryStatus(Guid layoutId, Guid entryId);
    bool AssignPlatform(Guid layoutId, Guid entryId, string platformId);
    IReadOnlyList<PlatformConflict> CheckPlatformConflicts(Guid layoutId);
    void RegisterConnection(Guid layoutId, TimetableConnection connection);
    IReadOnlyList<TimetableConnection> GetConnections(Guid layoutId);
    TimetableMetrics GetMetrics(Guid layoutId);
}
