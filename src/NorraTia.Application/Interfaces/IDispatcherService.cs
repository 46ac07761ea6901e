namespace NorraTia.Application.Interfaces;

using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// What a dispatcher needs to see at a given moment. Aggregates layout state,
/// train state, signal/turnout status, and any active orders or restrictions
/// into one record.
/// </summary>
/// <param name="LayoutId">ID of the layout this context describes.</param>
/// <param name="TerritoryName">Friendly name of the dispatched territory.</param>
/// <param name="Era">Operational era.</param>
/// <param name="GameTime">Simulated railroad time, not wall clock.</param>
/// <param name="Weather">Current weather for the session.</param>
/// <param name="Trains">All trains currently in the simulation.</param>
/// <param name="BlockOccupancy">Track block id to whether a train occupies it.</param>
/// <param name="SignalStates">Track signal id to its current aspect.</param>
/// <param name="TurnoutPositions">Turnout id to its current position.</param>
/// <param name="SidingCapacity">Siding name to its available car capacity.</param>
/// <param name="ActiveOrders">Train orders currently in force.</param>
/// <param name="Restrictions">Active track or operational restrictions.</param>
/// <param name="RecentOsReports">Recent OS reports from the field.</param>
public record DispatcherTerritoryContext
{
    /// <summary>
    /// Defaults to Guid.Empty when not set by the initializer, so an unset context cannot be told
    /// apart from one carrying an empty id.
    /// </summary>
    public Guid LayoutId { get; init; }
    public string TerritoryName { get; init; } = string.Empty;
    public RailroadEra Era { get; init; }
    /// <summary>
    /// Game time runs independently of the system clock, so compare it only with other game-time
    /// values such as ScheduledDeparture and ActualDeparture.
    /// </summary>
    public DateTime GameTime { get; init; }
    public string? Weather { get; init; }

    /// <summary>
    /// Every collection starts empty rather than null, so readers can enumerate or look up keys
    /// without null checks even when the initializer omits them.
    /// </summary>
    public List<DispatcherTrainInfo> Trains { get; init; } = new();
    /// <summary>
    /// A block missing from this map has no recorded state; a key with false means the block is
    /// known to be clear.
    /// </summary>
    public Dictionary<string, bool> BlockOccupancy { get; init; } = new();
    /// <summary>
    /// Aspects are free-form strings, so comparisons depend on the exact spelling and casing the
    /// producer uses.
    /// </summary>
    public Dictionary<string, string> SignalStates { get; init; } = new();
    public Dictionary<string, string> TurnoutPositions { get; init; } = new();
    /// <summary>
    /// Values count cars, not feet; check them against CarCount, not LengthFeet.
    /// </summary>
    public Dictionary<string, int> SidingCapacity { get; init; } = new();

    public List<ActiveTrainOrder> ActiveOrders { get; init; } = new();
    public List<TrackRestriction> Restrictions { get; init; } = new();
    public List<OsReport> RecentOsReports { get; init; } = new();
}

/// <summary>
/// Compact view of one train for the decision context.
/// </summary>
/// <param name="Symbol">Train symbol (e.g. "597N").</param>
/// <param name="EngineerName">Engineer name, if known.</param>
/// <param name="ConductorName">Conductor name, if known.</param>
/// <param name="CurrentBlock">Track block id currently occupied, if any.</param>
/// <param name="Direction">Direction of travel along the route.</param>
/// <param name="Priority">Dispatcher priority.</param>
/// <param name="CarCount">Number of cars on the consist.</param>
/// <param name="TonnageGross">Gross tonnage of the consist.</param>
/// <param name="LengthFeet">Consist length in feet.</param>
/// <param name="Origin">Origin terminal.</param>
/// <param name="Destination">Destination terminal.</param>
/// <param name="ScheduledDeparture">Scheduled departure time, if known.</param>
/// <param name="ActualDeparture">Actual departure time, if departed.</param>
/// <param name="DelayMinutes">Accumulated delay in minutes.</param>
/// <param name="IsPlayerControlled">Whether a player is at the throttle.</param>
/// <param name="Type">Train type classification.</param>
public record DispatcherTrainInfo
{
    public string Symbol { get; init; } = string.Empty;
    public string? EngineerName { get; init; }
    public string? ConductorName { get; init; }
    /// <summary>
    /// Null means the train occupies no known block, for example before departure or after leaving
    /// the territory.
    /// </summary>
    public string? CurrentBlock { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so an unset direction reads as "" and matches
    /// no real direction value.
    /// </summary>
    public string Direction { get; init; } = string.Empty;
    public int Priority { get; init; }
    public int CarCount { get; init; }
    public int TonnageGross { get; init; }
    public int LengthFeet { get; init; }
    public string? Origin { get; init; }
    public string? Destination { get; init; }
    public DateTime? ScheduledDeparture { get; init; }
    /// <summary>
    /// Stays null until the train departs; a non-null value alongside ScheduledDeparture is what
    /// makes actual lateness measurable.
    /// </summary>
    public DateTime? ActualDeparture { get; init; }
    public int DelayMinutes { get; init; }
    public bool IsPlayerControlled { get; init; }
    public TrainType Type { get; init; }
}

/// <summary>
/// Simple order payload addressed to a train.
/// </summary>
/// <param name="TrainSymbol">Target train symbol the order is addressed to.</param>
/// <param name="OrderType">Order category.</param>
/// <param name="Content">Human-readable order text.</param>
/// <param name="MeetTrainSymbol">Train to meet, for meet/pass orders.</param>
/// <param name="Location">Where to meet or hold, if location-based.</param>
public record TrainOrderRequest
{
    public string TrainSymbol { get; init; } = string.Empty;
    public TrainOrderType OrderType { get; init; }
    public string? Content { get; init; }
    /// <summary>
    /// Only meaningful for meet or pass order types; other order types leave it null.
    /// </summary>
    public string? MeetTrainSymbol { get; init; }
    public string? Location { get; init; }
}
