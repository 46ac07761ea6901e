/*
 * Models a scheduled train run and its stops as mutable entities, each built through a validating
 * Create factory. TimetableEntry.Create checks the tenant, session and train name and fixes the
 * scheduled departure. Each later setter or recording method overwrites one field and stamps
 * UpdatedAt with the current UTC time. Stops live in a private list that only AddStop grows, and
 * Stops exposes that list read-only. TimetableStop follows the same pattern for a single stop,
 * with its own scheduled and actual times. Recording methods accept any TimeSpan and may be called
 * again, each call replacing the previous value.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A scheduled train run on the layout's operations clock (&quot;this train runs at 09:57&quot;).
/// The scheduled departure is stored as absolute OpsTime so the timetable view's status
/// colouring can compare against the operations clock directly.
/// </summary>
public class TimetableEntry : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Unlike the other properties, this one has a public setter, so code outside the class can
    /// reassign the tenant after Create has validated it.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid OpsSessionId { get; private set; }
    /// <summary>The operated trainset, once assigned.</summary>
    public Guid? TrainId { get; private set; }
    public string TrainName { get; private set; } = string.Empty;
    public TrainPriority Priority { get; private set; }
    /// <summary>
    /// Only Create sets this; no method here changes it afterwards, whereas the scheduled arrival
    /// is optional and is added later through SetScheduledArrival.
    /// </summary>
    public TimeSpan ScheduledDepartureOpsTime { get; private set; }
    public TimeSpan? ScheduledArrivalOpsTime { get; private set; }
    /// <summary>The actual departure time, recorded separately from ScheduledDepartureOpsTime.</summary>
    public TimeSpan? ActualDepartureOpsTime { get; private set; }
    public TimeSpan? ActualArrivalOpsTime { get; private set; }
    public Guid? OriginBlockId { get; private set; }
    public Guid? DestinationBlockId { get; private set; }

    /// <summary>Optional intermediate stops along this run.</summary>
    public IReadOnlyList<TimetableStop> Stops => _stops.AsReadOnly();
    /// <summary>
    /// Backing list for Stops; AsReadOnly wraps this same list, so callers see stops added later by
    /// AddStop but cannot add or remove entries through Stops themselves.
    /// </summary>
    private readonly List<TimetableStop> _stops = [];

    /// <summary>
    /// Private, so code outside the class must go through Create and its guards.
    /// </summary>
    private TimetableEntry() { }

    public static TimetableEntry Create(
        Guid organizationId,
        Guid opsSessionId,
        string trainName,
        TrainPriority priority,
        TimeSpan scheduledDeparture)
    {
        // The guards run in this order, so an empty organization id is reported before an empty
        // session id or a blank name.
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (opsSessionId == Guid.Empty) throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
        // The name is stored exactly as given, not trimmed, so " 401" passes this check and is
        // kept with its leading space.
        if (string.IsNullOrWhiteSpace(trainName)) throw new ArgumentException("Train name is required", nameof(trainName));

        // TrainId, the scheduled arrival and the origin and destination blocks stay null until
        // their setters run; UpdatedAt stays at its default until the first mutation.
        return new TimetableEntry
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            TrainName = trainName,
            Priority = priority,
            ScheduledDepartureOpsTime = scheduledDeparture,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// The scheduled departure is left untouched, so both values remain available; for example,
    /// scheduled 09:57 and a recorded 10:02 keep a five-minute gap for a caller to read.
    /// </summary>
    public void RecordDeparture(TimeSpan opsTime)
    {
        ActualDepartureOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordArrival(TimeSpan opsTime)
    {
        ActualArrivalOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetScheduledArrival(TimeSpan arrivalTime)
    {
        ScheduledArrivalOpsTime = arrivalTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Assigns or replaces the trainset; no method here sets TrainId back to null.
    /// </summary>
    public void SetTrain(Guid trainId)
    {
        TrainId = trainId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetOriginBlock(Guid blockId)
    {
        OriginBlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDestinationBlock(Guid blockId)
    {
        DestinationBlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stops keep the order in which AddStop is called; nothing here sorts them by time.
    /// </summary>
    public void AddStop(TimetableStop stop)
    {
        _stops.Add(stop);
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// One stop along a TimetableEntry's route.
/// </summary>
public class TimetableStop : BaseEntity
{
    public Guid TimetableEntryId { get; private set; }
    public Guid BlockId { get; private set; }
    public string StationName { get; private set; } = string.Empty;
    public StopType StopType { get; private set; }
    public TimeSpan? ScheduledArrivalOpsTime { get; private set; }
    public TimeSpan? ScheduledDepartureOpsTime { get; private set; }
    /// <summary>Actual arrival and departure times recorded at this stop.</summary>
    public TimeSpan? ActualArrivalOpsTime { get; private set; }
    public TimeSpan? ActualDepartureOpsTime { get; private set; }
    /// <summary>Minimum dwell for this stop, in minutes.</summary>
    public int? MinStopDurationMinutes { get; private set; }

    private TimetableStop() { }

    public static TimetableStop Create(
        Guid timetableEntryId,
        Guid blockId,
        string stationName,
        StopType stopType,
        TimeSpan? scheduledArrival,
        TimeSpan? scheduledDeparture)
    {
        // Both scheduled times are nullable and pass unchecked, so a stop may carry only an
        // arrival, only a departure, or neither.
        if (timetableEntryId == Guid.Empty) throw new ArgumentException("TimetableEntry ID is required", nameof(timetableEntryId));
        if (blockId == Guid.Empty) throw new ArgumentException("Block ID is required", nameof(blockId));
        if (string.IsNullOrWhiteSpace(stationName)) throw new ArgumentException("Station name is required", nameof(stationName));

        return new TimetableStop
        {
            TimetableEntryId = timetableEntryId,
            BlockId = blockId,
            StationName = stationName,
            StopType = stopType,
            ScheduledArrivalOpsTime = scheduledArrival,
            ScheduledDepartureOpsTime = scheduledDeparture,
            CreatedAt = DateTime.UtcNow,
        };
    }

    public void RecordArrival(TimeSpan opsTime)
    {
        ActualArrivalOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordDeparture(TimeSpan opsTime)
    {
        ActualDepartureOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Once set, the dwell cannot be returned to null through this class; each call replaces the
    /// previous value.
    /// </summary>
    public void SetMinStopDuration(int minutes)
    {
        MinStopDurationMinutes = minutes;
        UpdatedAt = DateTime.UtcNow;
    }
}
