/*
 * Keeps one timetable per layout and tracks each entry's runtime progress and delays in concurrent
 * dictionaries keyed by layout id or by (layout, entry) pairs. LoadTimetable must run first
 * because it creates the Pending runtime states that every other method reads. Start then lets
 * Tick report departures whose window has come, moving those entries to Boarding. Callers advance
 * entries with RecordDeparture (Departed) and RecordArrival (Completed). Delays come from those
 * records, from AddDelay and from connection holds in Tick, and they feed the due lists, statuses
 * and metrics.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Timetable scheduling engine — tracks scheduled departures and arrivals
/// per layout and reports which entries are due.
/// 
/// Supports:
/// - Scheduled departures and arrivals
/// - Platform assignment and conflict detection
/// - Connection holds
/// - Delays and propagation to connecting trains
/// - Punctuality metrics
/// 
/// Thread-safe: multiple layouts can have independent timetables.
/// </summary>
public class TimetableEngine : ITimetableEngine
{
    private readonly ILogger<TimetableEngine> _logger;
    private readonly ConcurrentDictionary<Guid, Timetable> _timetables = new();
    /// <summary>
    /// Tick does nothing unless this flag is true for the layout; a missing key counts as not
    /// running.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _running = new();
    /// <summary>
    /// Keyed by layout and entry id, so the same entry id can live in several layouts. The values
    /// are mutable objects, so code that reads one with TryGetValue and sets its properties changes
    /// the stored state in place without writing it back.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid layoutId, Guid entryId), EntryRuntimeState> _entryStates = new();
    /// <summary>
    /// A bag keeps duplicate registrations. LoadTimetable leaves these in place; only
    /// UnloadTimetable removes them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentBag<TimetableConnection>> _connections = new();

    public TimetableEngine(ILogger<TimetableEngine> logger) { _logger = logger; }

    public void LoadTimetable(Guid layoutId, Timetable timetable)
    {
        // Loading replaces any earlier timetable and leaves the layout paused. Old entry states
        // are cleared first, so entries missing from the new timetable do not linger.
        _timetables[layoutId] = timetable;
        _running[layoutId] = false;
        ClearEntryStates(layoutId);

        foreach (var entry in timetable.Entries)
        {
            // Each entry starts Pending with zero delays. Platforms are copied so AssignPlatform
            // can change them without touching the timetable. If two entries share an Id, the
            // later one's state overwrites the earlier one.
            _entryStates[(layoutId, entry.Id)] = new EntryRuntimeState
            {
                EntryId = entry.Id,
                State = TimetableEntryState.Pending,
                AssignedDeparturePlatform = entry.DeparturePlatformId,
                AssignedArrivalPlatform = entry.ArrivalPlatformId,
            };
        }

        _logger.LogInformation("Loaded timetable '{Name}' ({Count} entries) for {LayoutId}",
            timetable.Name, timetable.Entries.Count, layoutId);
    }

    public void UnloadTimetable(Guid layoutId)
    {
        _timetables.TryRemove(layoutId, out _);
        _running.TryRemove(layoutId, out _);
        ClearEntryStates(layoutId);
        _connections.TryRemove(layoutId, out _);
    }

    public Timetable? GetTimetable(Guid layoutId) =>
        _timetables.TryGetValue(layoutId, out var t) ? t : null;

    public void Start(Guid layoutId)
    {
        // Nothing here checks that a timetable is loaded; Tick simply returns an empty result if
        // none is.
        _running[layoutId] = true;
        _logger.LogInformation("Timetable started for {LayoutId}", layoutId);
    }

    /// <summary>
    /// Unlike Stop, pausing keeps every entry's state and delays.
    /// </summary>
    public void Pause(Guid layoutId) => _running[layoutId] = false;

    public void Stop(Guid layoutId)
    {
        // Resets progress, actual times and delays, but leaves platform assignments as they were.
        _running[layoutId] = false;
        // Reset all entry states
        foreach (var (key, state) in _entryStates.Where(kv => kv.Key.Item1 == layoutId))
        {
            state.State = TimetableEntryState.Pending;
            state.ActualDeparture = null;
            state.ActualArrival = null;
            state.DepartureDelay = TimeSpan.Zero;
            state.ArrivalDelay = TimeSpan.Zero;
        }
    }

    public TimetableTickResult Tick(Guid layoutId, DateTime simulationTime)
    {
        var result = new TimetableTickResult();
        if (!_running.TryGetValue(layoutId, out var running) || !running) return result;
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return result;

        // Only the time of day is compared, so the date part of simulationTime plays no part in
        // matching.
        var currentTimeSpan = simulationTime.TimeOfDay;
        var tolerance = TimeSpan.FromSeconds(6); // 6 second spawn window

        foreach (var entry in timetable.Entries)
        {
            if (!_entryStates.TryGetValue((layoutId, entry.Id), out var state)) continue;

            // Departure 08:00:00 with zero delay gives a window of 07:59:54–08:00:06. A tick at
            // 08:00:03 reports the entry, and later ticks skip it because it is no longer Pending.
            var departureTime = entry.ScheduledDeparture + state.DepartureDelay;
            var arrivalTime = entry.ScheduledArrival + state.ArrivalDelay;

            // Check for departures
            if (state.State == TimetableEntryState.Pending &&
                currentTimeSpan >= departureTime - tolerance &&
                currentTimeSpan <= departureTime + tolerance)
            {
                // Check connection holds
                if (!IsHeldForConnection(layoutId, entry.Id, simulationTime))
                {
                    // Moving the entry to Boarding stops later ticks in the same window from
                    // reporting the departure again. A held entry stays Pending and its departure
                    // delay moves its window forward so it is retried on later ticks.
                    state.State = TimetableEntryState.Boarding;
                    result.DueDepartures.Add(entry.Id);
                }
                else
                {
                    // Shifts the departure so the window now starts at the current time. A hold at
                    // 07:59:55 for an 08:00:00 departure gives a delay of 1s, a departure of
                    // 08:00:01 and a window of 07:59:55–08:00:07. Each held tick pushes it
                    // further, which also lists the entry as delayed.
                    state.DepartureDelay = currentTimeSpan + tolerance - entry.ScheduledDeparture;
                }
            }

            // Check for scheduled arrivals
            if ((state.State == TimetableEntryState.Departed || state.State == TimetableEntryState.EnRoute) &&
                currentTimeSpan >= arrivalTime - tolerance &&
                currentTimeSpan <= arrivalTime + tolerance)
            {
                // Tick never changes the state here, so the same arrival is reported on every tick
                // in its window until RecordArrival marks it Completed.
                result.DueArrivals.Add(entry.Id);
            }

            // Track delayed entries
            if (state.DepartureDelay > TimeSpan.Zero || state.ArrivalDelay > TimeSpan.Zero)
            {
                // Any entry with a positive delay is listed, in any state, Completed included.
                result.DelayedEntries.Add(entry.Id);
            }
        }

        return result;
    }

    public IReadOnlyList<TimetableEntry> GetDueDepartures(Guid layoutId, DateTime from, DateTime to)
    {
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return Array.Empty<TimetableEntry>();
        return timetable.Entries.Where(e =>
        {
            // An entry with no runtime state is still returned, with zero delay. The range is
            // inclusive and uses time of day only. Ordering uses the scheduled time, not the
            // delayed one.
            _entryStates.TryGetValue((layoutId, e.Id), out var state);
            if (state != null && state.State != TimetableEntryState.Pending) return false;
            var depTime = e.ScheduledDeparture + (state?.DepartureDelay ?? TimeSpan.Zero);
            return depTime >= from.TimeOfDay && depTime <= to.TimeOfDay;
        }).OrderBy(e => e.ScheduledDeparture).ToList();
    }

    public IReadOnlyList<TimetableEntry> GetDueArrivals(Guid layoutId, DateTime from, DateTime to)
    {
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return Array.Empty<TimetableEntry>();
        return timetable.Entries.Where(e =>
        {
            _entryStates.TryGetValue((layoutId, e.Id), out var state);
            // A missing state gives null, which fails both comparisons, so such entries are left
            // out.
            if (state?.State != TimetableEntryState.EnRoute && state?.State != TimetableEntryState.Departed) return false;
            var arrTime = e.ScheduledArrival + (state?.ArrivalDelay ?? TimeSpan.Zero);
            return arrTime >= from.TimeOfDay && arrTime <= to.TimeOfDay;
        }).OrderBy(e => e.ScheduledArrival).ToList();
    }

    public void RecordDeparture(Guid layoutId, Guid entryId, DateTime actualTime)
    {
        if (!_entryStates.TryGetValue((layoutId, entryId), out var state)) return;
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return;

        var entry = timetable.Entries.FirstOrDefault(e => e.Id == entryId);
        if (entry == null) return;

        // The state becomes Departed whatever it was before, so Tick can report the entry's
        // arrival later.
        state.State = TimetableEntryState.Departed;
        state.ActualDeparture = actualTime;

        // Compute delay
        var scheduled = actualTime.Date + entry.ScheduledDeparture;
        // Delay is measured against the scheduled time on actualTime's date. Scheduled 08:00 and
        // actual 08:03:30 give 3m30s, while an early departure gives zero. This replaces any delay
        // built up from holds or AddDelay.
        state.DepartureDelay = actualTime > scheduled ? actualTime - scheduled : TimeSpan.Zero;
    }

    public void RecordArrival(Guid layoutId, Guid entryId, DateTime actualTime)
    {
        if (!_entryStates.TryGetValue((layoutId, entryId), out var state)) return;
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return;

        var entry = timetable.Entries.FirstOrDefault(e => e.Id == entryId);
        if (entry == null) return;

        // Completed feeds the metrics and ends holds that this entry places on connecting trains
        // in IsHeldForConnection.
        state.State = TimetableEntryState.Completed;
        state.ActualArrival = actualTime;

        var scheduled = actualTime.Date + entry.ScheduledArrival;
        state.ArrivalDelay = actualTime > scheduled ? actualTime - scheduled : TimeSpan.Zero;
    }

    public IReadOnlyList<Guid> AddDelay(Guid layoutId, Guid entryId, TimeSpan delay, bool propagate = true)
    {
        // The list always starts with entryId, even when that entry has no state and nothing is
        // changed.
        var propagatedIds = new List<Guid> { entryId };

        if (!_entryStates.TryGetValue((layoutId, entryId), out var state)) return propagatedIds;

        // The delay is added to both ends as given, with no clamping.
        state.DepartureDelay += delay;
        state.ArrivalDelay += delay;

        // Propagate to connecting trains
        if (propagate && _connections.TryGetValue(layoutId, out var connections))
        {
            // Propagation goes one level only. Connecting trains get a departure delay but no
            // arrival delay, and their own connections are not followed. A duplicated connection
            // adds the delay twice and lists the id twice.
            var connecting = connections
                .Where(c => c.FeederEntryId == entryId && c.HoldForConnection)
                .ToList();

            foreach (var conn in connecting)
            {
                if (_entryStates.TryGetValue((layoutId, conn.ConnectingEntryId), out var connState))
                {
                    connState.DepartureDelay += delay;
                    propagatedIds.Add(conn.ConnectingEntryId);
                }
            }
        }

        return propagatedIds;
    }

    public IReadOnlyList<TimetableEntryStatus> GetAllStatuses(Guid layoutId)
    {
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return Array.Empty<TimetableEntryStatus>();
        // Entries without runtime state are left out of the result.
        return timetable.Entries.Select(e => GetEntryStatus(layoutId, e.Id)).Where(s => s != null).Cast<TimetableEntryStatus>().ToList();
    }

    public TimetableEntryStatus? GetEntryStatus(Guid layoutId, Guid entryId)
    {
        if (!_entryStates.TryGetValue((layoutId, entryId), out var state)) return null;
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return null;

        // Only the departure assignment is reported as the platform.
        var entry = timetable.Entries.FirstOrDefault(e => e.Id == entryId);
        return new TimetableEntryStatus
        {
            EntryId = entryId,
            TrainSymbol = entry?.TrainSymbol ?? "",
            State = state.State,
            ActualDeparture = state.ActualDeparture,
            ActualArrival = state.ActualArrival,
            DepartureDelay = state.DepartureDelay,
            ArrivalDelay = state.ArrivalDelay,
            AssignedPlatform = state.AssignedDeparturePlatform,
        };
    }

    public bool AssignPlatform(Guid layoutId, Guid entryId, string platformId)
    {
        if (!_entryStates.TryGetValue((layoutId, entryId), out var state)) return false;
        // The id is not validated. Conflict checks use the timetable's planned platform, not this
        // assignment.
        state.AssignedDeparturePlatform = platformId;
        return true;
    }

    public IReadOnlyList<PlatformConflict> CheckPlatformConflicts(Guid layoutId)
    {
        var conflicts = new List<PlatformConflict>();
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return conflicts;

        // Group entries by platform
        var byPlatform = timetable.Entries
            .Where(e => e.DeparturePlatformId != null)
            .GroupBy(e => e.DeparturePlatformId!);

        foreach (var group in byPlatform)
        {
            // Sorting by departure means each pair is checked with the earlier departure as t1.
            // Every later entry is compared against it, not just the next one.
            var trains = group.OrderBy(e => e.ScheduledDeparture).ToList();
            for (int i = 0; i < trains.Count - 1; i++)
                for (int j = i + 1; j < trains.Count; j++)
                {
                    // Two trains on the same platform at overlapping times
                    var t1 = trains[i];
                    var t2 = trains[j];
                    // Occupancy ends at arrival when arrival is later than departure, otherwise
                    // five minutes after departure. For t1 departing 08:00 and arriving 08:20, a
                    // t2 departing 08:10 conflicts from 08:10 to 08:20.
                    var overlapEnd = t1.ScheduledArrival > t1.ScheduledDeparture ? t1.ScheduledArrival : t1.ScheduledDeparture + TimeSpan.FromMinutes(5);
                    if (t2.ScheduledDeparture < overlapEnd)
                    {
                        conflicts.Add(new PlatformConflict
                        {
                            PlatformId = group.Key,
                            Entry1Id = t1.Id,
                            Entry2Id = t2.Id,
                            OverlapStart = t2.ScheduledDeparture,
                            OverlapEnd = overlapEnd,
                        });
                    }
                }
        }

        return conflicts;
    }

    public void RegisterConnection(Guid layoutId, TimetableConnection connection)
    {
        // GetOrAdd creates the layout's bag on first use. Duplicate connections are not detected.
        _connections.GetOrAdd(layoutId, _ => new ConcurrentBag<TimetableConnection>()).Add(connection);
    }

    public IReadOnlyList<TimetableConnection> GetConnections(Guid layoutId)
    {
        // Returns a snapshot list, so later registrations do not change a list already returned.
        return _connections.TryGetValue(layoutId, out var conns) ? conns.ToList() : Array.Empty<TimetableConnection>();
    }

    public TimetableMetrics GetMetrics(Guid layoutId)
    {
        if (!_timetables.TryGetValue(layoutId, out var timetable)) return new TimetableMetrics();

        var states = timetable.Entries
            .Select(e => _entryStates.TryGetValue((layoutId, e.Id), out var s) ? s : null)
            .Where(s => s != null).Select(s => s!).ToList();

        // The one-minute limit is inclusive: a Completed entry exactly 60s late counts as on time.
        var onTime = states.Count(s => s.State == TimetableEntryState.Completed && s.ArrivalDelay <= TimeSpan.FromMinutes(1));
        var late = states.Count(s => s.State == TimetableEntryState.Completed && s.ArrivalDelay > TimeSpan.FromMinutes(1));
        var cancelled = states.Count(s => s.State == TimetableEntryState.Cancelled);
        var running = states.Count(s => s.State == TimetableEntryState.EnRoute || s.State == TimetableEntryState.Departed);

        // The average covers only positive arrival delays from entries in any state. On-time
        // entries with zero delay do not pull it down. Delays of 2m and 4m give 3m.
        var delays = states.Where(s => s.ArrivalDelay > TimeSpan.Zero).Select(s => s.ArrivalDelay).ToList();

        return new TimetableMetrics
        {
            TotalEntries = timetable.Entries.Count,
            CompletedOnTime = onTime,
            CompletedLate = late,
            Cancelled = cancelled,
            StillRunning = running,
            AverageDelay = delays.Count > 0 ? TimeSpan.FromTicks((long)delays.Average(d => d.Ticks)) : TimeSpan.Zero,
            MaxDelay = delays.Count > 0 ? delays.Max() : TimeSpan.Zero,
        };
    }

    // =========================================================================
    // PRIVATE HELPERS
    // =========================================================================

    private bool IsHeldForConnection(Guid layoutId, Guid entryId, DateTime simulationTime)
    {
        // An entry is held while any feeder with the hold flag is neither Completed nor Cancelled
        // and that feeder's departure delay is still within MaxWaitTime. Once the feeder's delay
        // exceeds the limit, the connecting train is released. A feeder with no state never holds.
        if (!_connections.TryGetValue(layoutId, out var connections)) return false;

        // Find connections where this entry is the connecting train
        foreach (var conn in connections.Where(c => c.ConnectingEntryId == entryId && c.HoldForConnection).ToList())
        {
            if (_entryStates.TryGetValue((layoutId, conn.FeederEntryId), out var feederState))
            {
                if (feederState.State != TimetableEntryState.Completed &&
                    feederState.State != TimetableEntryState.Cancelled &&
                    feederState.DepartureDelay <= conn.MaxWaitTime)
                {
                    return true; // Hold — feeder not yet arrived and within max wait
                }
            }
        }

        return false;
    }

    private void ClearEntryStates(Guid layoutId)
    {
        // The keys are copied to a list before removal so the dictionary is not changed while it
        // is being enumerated.
        foreach (var key in _entryStates.Keys.Where(k => k.Item1 == layoutId).ToList())
            _entryStates.TryRemove(key, out _);
    }

    /// <summary>
    /// Mutable runtime state shared by every method. It is created only in LoadTimetable and reset
    /// by Stop.
    /// </summary>
    private class EntryRuntimeState
    {
        public required Guid EntryId { get; init; }
        public TimetableEntryState State { get; set; }
        public DateTime? ActualDeparture { get; set; }
        public DateTime? ActualArrival { get; set; }
        public TimeSpan DepartureDelay { get; set; }
        public TimeSpan ArrivalDelay { get; set; }
        public string? AssignedDeparturePlatform { get; set; }
        public string? AssignedArrivalPlatform { get; set; }
    }
}
