namespace NorraTia.Application.Interfaces;

/// <summary>
/// Focus of a car inspection.
/// </summary>
public enum InspectionFocus
{
    /// <summary>
    /// Full (0) is the default and covers every other focus.
    /// </summary>
    Full,
    Brakes,
    Wheels,
    Couplers,
    Body,
    LoadSecurement,
    HazmatPlacard,
    AirHose,
}

/// <summary>
/// Status of a train in the lineup.
/// </summary>
public enum LineupTrainStatus
{
    /// <summary>
    /// Departed and Annulled are end states.
    /// </summary>
    Planned,
    Lined,
    CrewCalled,
    Ready,
    Departed,
    Annulled,
    Cancelled,
    Diverted,
    OnTime,
    Scheduled,
}

/// <summary>
/// Kind of mechanical defect.
/// </summary>
public enum MechanicalDefectType
{
    Brake,
    Wheel,
    Coupler,
    Bearing,
    Truck,
    Body,
    AirHose,
    SafetyAppliance,
    EngineSystem,
    ElectricalSystem,
    Other,
}

/// <summary>
/// Severity of a mechanical defect.
/// </summary>
public enum MechanicalSeverity
{
    /// <summary>
    /// Ordered from least to most severe; comparisons by value rely on this order.
    /// </summary>
    Cosmetic,
    Minor,
    Serviceable,
    Defective,
    Condemnable,
    Moderate,
    Major,
    Critical,
}

/// <summary>
/// Class of train movement.
/// </summary>
public enum MovementClass
{
    Passenger,
    Mail,
    Manifest,
    Local,
    Extra,
    LightEngine,
}

/// <summary>
/// Severity of a defect reported by an NPC.
/// </summary>
public enum NpcDefectSeverity
{
    /// <summary>
    /// Ordered by rising severity; Emergency is the highest.
    /// </summary>
    Minor,
    Moderate,
    Critical,
    Emergency,
}

/// <summary>
/// Game event that NPCs react to.
/// </summary>
public enum NpcGameEventType
{
    TrainArrival,
    TrainDeparture,
    TrainDelay,
    Emergency,
    WeatherChange,
    TrackBlockage,
    EquipmentFailure,
    CrewChange,
    SwitchlistGenerated,
    SignalFailure,
    CarDefect,
    HazmatIncident,
    ShiftChange,
    DispatcherOrder,
    YardCongestion,
    IndustryDemand,
    ViolationDiscovered,
    TaskCompleted,
    SupervisorInspection,
    EquipmentOperation,
    PpeStatusChange,
    InspectionMilestone,
    DocumentationUpdated,
    CommunicationRequest,
    Hazmat,
    FoggedInTrain,
    SwitchingOperation,
    StaffingShortage,
    EconomicShift
}

/// <summary>
/// Operating mode of a train.
/// </summary>
public enum OperatingMode
{
    Mainline,
    Shunting,
    Yard,
    BranchLine,
    Passenger,
    Freight,
    LightEngine,
    Emergency,
    Normal,
}

/// <summary>
/// Operating objective.
/// </summary>
public enum OperatingObjective
{
    /// <summary>
    /// OnTimePerformance is 0 and is the default objective.
    /// </summary>
    OnTimePerformance,
    CostControl,
    SafetyFirst,
    Recovery,
    SurgeCapacity,
}

/// <summary>
/// Kind of operating resource.
/// </summary>
public enum ResourceKind
{
    /// <summary>
    /// ResourceKind is separate from ResourceType, which holds consumables.
    /// </summary>
    Power,
    Crew,
    Capital,
}

/// <summary>
/// Kind of consumable resource.
/// </summary>
public enum ResourceType
{
    Fuel,
    Water,
    Sand,
    Oil,
}

/// <summary>
/// Reason for routing a car.
/// </summary>
public enum RoutingReason
{
    /// <summary>
    /// NoDestination marks a car with no route target.
    /// </summary>
    LoadedToConsumer,
    EmptyToProducer,
    YardClassification,
    ViaInterchange,
    NoDestination,
    EmptyReturn,
    HeadingToLoadLocation,
    LoadedToDestination,
    NeedsSpotAtIndustry,
    NoAction,
    StagingInYard,
}

/// <summary>
/// Kind of security incident.
/// </summary>
public enum SecurityIncidentType
{
    Trespasser,
    Theft,
    Vandalism,
    GradeCrossingIncident,
    SuspiciousActivity,
    HazmatSpill,
    TrainDerailmentSecurity,
    UnauthorizedAccess,
    AnimalOnTrack,
    UnauthorizedDccCommand,
    AcsCollisionRisk,
    AcsMalfunction,
    JammingOrRadioInterference,
    ExternalIntrusion,
    SecurityBreach
}

/// <summary>
/// Locomotive servicing task.
/// </summary>
public enum ServicingTask
{
    Fuel,
    Sand,
    Water,
    Lube,
    SpotForInspection,
    MoveToReadyTrack,
}

/// <summary>
/// Kind of stop on a simulated route.
/// </summary>
public enum SimRouteHopType
{
    /// <summary>
    /// Origin and Destination are the first and last hop types; the others are intermediate stops.
    /// </summary>
    Origin,
    ClassificationYard,
    Junction,
    Interchange,
    Port,
    BorderGateway,
    Destination,
}

/// <summary>
/// Print format of a switchlist.
/// </summary>
public enum SwitchlistFormat
{
    Clipboard,
    Pocket,
    Dispatcher,
    /// <summary>4in × 6in portrait sheet.</summary>
    Portrait,
}

/// <summary>
/// Kind of switchlist.
/// </summary>
public enum SwitchlistType
{
    Classification,
    IndustrySpot,
    IndustryPull,
    DepartureMakeup,
    BadOrderPull,
    CabooseSpot,
    RunThrough,
    PullInboundToTrack,
    PickupLoadsToTrack,
    ConsolidateDestination,
    SetoutEmptiesFromSpot,
    ReorderClassThenDest,
    Receiving,
    Industry,
    Departure
}

/// <summary>
/// State of a timetable entry.
/// </summary>
public enum TimetableEntryState
{
    /// <summary>
    /// Delayed and Cancelled may replace any earlier state; the rest follow run order.
    /// </summary>
    Scheduled,
    ReadyToDeparture,
    Departed,
    EnRoute,
    Arriving,
    Arrived,
    Delayed,
    Cancelled,
    Boarding,
    Completed,
    Pending,
}

/// <summary>
/// Train event.
/// </summary>
public enum TrainEvent
{
    Start,
    Stop,
    DirectionChange,
    CouplerActivate,
    BlockEnter,
    BlockExit,
    SpeedIncrease,
    SpeedDecrease,
    EmergencyStop,
    HornRequest,
    BellRequest,
}

/// <summary>
/// Kind of train.
/// </summary>
public enum TrainType
{
    /// <summary>
    /// Freight kinds come first, then passenger, then WorkTrain and LightEngine.
    /// </summary>
    ExtraFreight,
    LocalFreight,
    ThroughFreight,
    Manifest,
    Intermodal,
    UnitTrain,
    LocalPassenger,
    ThroughPassenger,
    LimitedPassenger,
    WorkTrain,
    LightEngine,
}
