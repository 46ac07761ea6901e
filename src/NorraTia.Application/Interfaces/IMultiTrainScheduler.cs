/*
 * Data types for timetable scheduling. A Timetable groups entries, and each entry gives departure,
 * arrival and stop times as TimeSpan values, while the Timetable holds the EffectiveDate. The
 * remaining classes carry tick results, per-entry progress, platform conflicts, connections
 * between entries and summary metrics. No checks run here: ordering of times, priority ranges and
 * connection limits are not enforced.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public class Timetable
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// The default is today's UTC date with the time part cut to midnight.
    /// </summary>
    public DateTime EffectiveDate { get; init; } = DateTime.UtcNow.Date;
    public List<TimetableEntry> Entries { get; init; } = new();
    public string Description { get; init; }
    /// <summary>
    /// ActiveDays has no initializer, so it is null unless set.
    /// </summary>
    public DayOfWeek[] ActiveDays { get; init; }
}

public class TimetableEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Both links are nullable, so an entry can exist before a train or schedule is tied to it.
    /// </summary>
    public Guid? TrainId { get; init; }
    public Guid? ScheduleId { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public TimeSpan ScheduledDeparture { get; init; }
    public string OriginBlockId { get; init; } = string.Empty;
    public string DestinationBlockId { get; init; } = string.Empty;
    public TimeSpan ScheduledArrival { get; init; }
    public List<TimetableStop> IntermediateStops { get; init; } = new();
    /// <summary>
    /// Priority defaults to 5, and no range is applied here.
    /// </summary>
    public int Priority { get; init; } = 5;
    public string DeparturePlatformId { get; init; }
    public string ArrivalPlatformId { get; init; }
    public string TrainType { get; init; }
    public string Remarks { get; init; }
}

public class TimetableStop
{
    public string BlockId { get; init; } = string.Empty;
    public string PlatformId { get; init; }
    public TimeSpan ScheduledArrival { get; init; }
    public TimeSpan ScheduledDeparture { get; init; }
    /// <summary>
    /// The dwell defaults to 30 seconds and is stored apart from the stop's arrival and departure
    /// times; nothing here makes them agree.
    /// </summary>
    public int DwellTimeSeconds { get; init; } = 30;
}

public class TimetableTickResult
{
    public List<Guid> DueDepartures { get; init; } = new();
    public List<Guid> DueArrivals { get; init; } = new();
    public List<Guid> DelayedEntries { get; init; } = new();
    public List<string> Alerts { get; init; } = new();
}

public class TimetableEntryStatus
{
    public Guid EntryId { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public TimetableEntryState State { get; init; }
    public DateTime? ActualDeparture { get; init; }
    public DateTime? ActualArrival { get; init; }
    /// <summary>
    /// Delays default to TimeSpan.Zero and cannot be null, while the actual times stay null until
    /// they are set.
    /// </summary>
    public TimeSpan DepartureDelay { get; init; }
    public TimeSpan ArrivalDelay { get; init; }
    public string CurrentBlockId { get; init; }
    public string AssignedPlatform { get; init; }
}

public class PlatformConflict
{
    public string PlatformId { get; init; } = string.Empty;
    public Guid Entry1Id { get; init; }
    public Guid Entry2Id { get; init; }
    public TimeSpan OverlapStart { get; init; }
    public TimeSpan OverlapEnd { get; init; }
}

public class TimetableConnection
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid FeederEntryId { get; init; }
    public Guid ConnectingEntryId { get; init; }
    /// <summary>
    /// The defaults are 5 and 15 minutes. Nothing here checks that the minimum is below the
    /// maximum.
    /// </summary>
    public TimeSpan MinConnectionTime { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan MaxWaitTime { get; init; } = TimeSpan.FromMinutes(15);
    public bool HoldForConnection { get; init; } = true;
}

public class TimetableMetrics
{
    public int TotalEntries { get; init; }
    public int CompletedOnTime { get; init; }
    public int CompletedLate { get; init; }
    public int Cancelled { get; init; }
    public int StillRunning { get; init; }
    public TimeSpan AverageDelay { get; init; }
    public TimeSpan MaxDelay { get; init; }
    /// <summary>
    /// The cast to double comes before the division so that integer division does not truncate the
    /// result: 8 on time out of 10 gives 80.0. Cancelled and still-running entries count in
    /// TotalEntries, and a total of zero returns 0 instead of dividing.
    /// </summary>
    public double OnTimePercentage => TotalEntries > 0 ? (double)CompletedOnTime / TotalEntries * 100 : 0;
}
