namespace NorraTia.Domain.Entities.Simulation;

/// <summary>
/// A passenger route with years of operation and equipment stored as raw JSON.
/// </summary>
public class SimPassengerService
{
    public int Id { get; private set; }
    public string ServiceName { get; private set; } = string.Empty;
    // 'LongDistance','Regional','Commuter','HighSpeed'
    public string ServiceType { get; private set; } = string.Empty;
    public string CountryCode { get; private set; } = string.Empty;
    public string? RailroadCode { get; private set; }

    public string RouteOrigin { get; private set; } = string.Empty;
    public string RouteDestination { get; private set; } = string.Empty;
    public int? RouteDistanceKm { get; private set; }
    public int? ScheduledDurationMin { get; private set; }
    public int? MaxSpeedKmh { get; private set; }

    public string Frequency { get; private set; } = string.Empty;
    public int DispatchPriority { get; private set; }

    /// <summary>
    /// EraStart and EraEnd are calendar years compared against the year passed in.
    /// </summary>
    public int EraStart { get; private set; }
    // null = still running
    public int? EraEnd { get; private set; }

    // 1 = high-level / strategic, 2 = operational, 3 = deep simulation
    public int SimulationTier { get; private set; }

    // Equipment / power and historical narrative. Stored as raw JSON
    // rather than strongly-typed objects, matching the codebase convention for
    // this domain model (see SimEraWorldState.CeoDecisionsJson,
    // SimLoad.RouteHopsJson).
    public string? EquipmentJson { get; private set; }
    public string? HistoricalNotesJson { get; private set; }
    public ICollection<SimPassengerTimetable> Timetables { get; private set; }
        = new List<SimPassengerTimetable>();

    private SimPassengerService() { }

    /// <summary>
    /// Both bounds are inclusive: a service running 1950 to 1971 is active in 1971 but not 1972.
    /// </summary>
    public bool IsActiveInYear(int year)
        => year >= EraStart && (EraEnd == null || year <= EraEnd.GetValueOrDefault());
}
