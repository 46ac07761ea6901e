using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.TrainController;

/// <summary>
/// Result of parsing a .pikatc file — metadata about the project and all elements found.
/// </summary>
public class TrainControllerParseResult
{
    /// <summary>Whether the file was parsed successfully.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if parsing failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>File and container format metadata.</summary>
    public TrainControllerFileInfo FileInfo { get; set; } = new();

    /// <summary>All roster items found (locomotives and cars from .p3d/.pik3r references).</summary>
    public List<TrainControllerRosterItem> RosterItems { get; set; } = [];

    /// <summary>Train timetable schedules.</summary>
    public List<TrainControllerSchedule> Schedules { get; set; } = [];

    /// <summary>Block definitions.</summary>
    public List<TrainControllerBlock> Blocks { get; set; } = [];

    /// <summary>Industrial facilities / interchange tracks.</summary>
    public List<TrainControllerFacility> Facilities { get; set; } = [];

    /// <summary>Switchboard panel layout summary (grid positions, element counts).</summary>
    public TrainControllerSwitchboardSummary SwitchboardSummary { get; set; } = new();

    /// <summary>Consist definitions.</summary>
    public List<TrainControllerConsist> Consists { get; set; } = [];

    /// <summary>Total number of items found.</summary>
    public int TotalItemsFound { get; set; }

    /// <summary>Number of timetable entries found.</summary>
    public int TimetableCount { get; set; }

    /// <summary>Number of variable/macro entries found.</summary>
    public int VariableCount { get; set; }

    /// <summary>Number of macro entries found (subset of VariableCount).</summary>
    public int MacroCount { get; set; }

    /// <summary>Number of unclassified UUIDs.</summary>
    public int UnclassifiedCount { get; set; }

    /// <summary>Variable and macro definitions.</summary>
    public List<TrainControllerVariable> Variables { get; set; } = [];

    /// <summary>Train group definitions.</summary>
    public List<TrainControllerTrainGroup> TrainGroups { get; set; } = [];

    /// <summary>Turnout configurations (ObjectClass 8-12).</summary>
    public List<TrainControllerTurnoutConfig> TurnoutConfigs { get; set; } = [];

    /// <summary>Signal configurations (ObjectClass 19).</summary>
    public List<TrainControllerSignalConfig> SignalConfigs { get; set; } = [];

    /// <summary>Feedback wirings (ObjectClass 4 — Feedback Controls).</summary>
    public List<TrainControllerFeedbackWiring> FeedbackWirings { get; set; } = [];

    /// <summary>
    /// Turnout configurations parsed from an embedded RLE panel stream (when the layout is stored with
    /// <c>&lt;chunk&gt;</c> headers).
    /// </summary>
    public List<TrainControllerTurnoutConfig> RleTurnoutConfigs { get; set; } = [];

    /// <summary>
    /// Feedback wirings parsed from an embedded RLE panel stream (when the layout is stored with
    /// <c>&lt;chunk&gt;</c> headers).
    /// </summary>
    public List<TrainControllerFeedbackWiring> RleFeedbackWirings { get; set; } = [];

    /// <summary>Route path definitions (ObjectClass 1).</summary>
    public List<TrainControllerRoutePath> RoutePaths { get; set; } = [];

    /// <summary>Connector pair definitions (visual wire links between panels).</summary>
    public List<TrainControllerConnectorPair> ConnectorPairs { get; set; } = [];

    /// <summary>Turntable configurations.</summary>
    public List<TrainControllerTurntableConfig> TurntableConfigs { get; set; } = [];

    /// <summary>Hidden yard configurations.</summary>
    public List<TrainControllerHiddenYardConfig> HiddenYardConfigs { get; set; } = [];

    /// <summary>Booster configurations.</summary>
    public List<TrainControllerBoosterConfig> BoosterConfigs { get; set; } = [];

    /// <summary>Cabinet configurations.</summary>
    public List<TrainControllerCabinetConfig> CabinetConfigs { get; set; } = [];

    /// <summary>Crossing gate configurations.</summary>
    public List<TrainControllerCrossingGateConfig> CrossingGateConfigs { get; set; } = [];

    /// <summary>Cargo configurations.</summary>
    public List<TrainControllerCargoConfig> CargoConfigs { get; set; } = [];

    /// <summary>Virtual contact configurations.</summary>
    public List<TrainControllerVirtualContact> VirtualContacts { get; set; } = [];

    /// <summary>Block-to-track-element assignments.</summary>
    public List<TrainControllerBlockAssignment> BlockAssignments { get; set; } = [];

    /// <summary>Counter configurations.</summary>
    public List<TrainControllerCounterConfig> CounterConfigs { get; set; } = [];

    /// <summary>Any warnings encountered during parsing.</summary>
    public List<string> Warnings { get; set; } = [];

    /// <summary>Classification warnings (separate from general parse warnings).</summary>
    public List<string> ClassificationWarnings { get; set; } = [];
}

/// <summary>
/// File and container format metadata of a parsed .pikatc file.
/// </summary>
public class TrainControllerFileInfo
{
    /// <summary>Name of the parsed file.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>File size in bytes.</summary>
    public long FileSizeBytes { get; set; }

    /// <summary>Container format identifier.</summary>
    public string ContainerFormat { get; set; } = string.Empty;

    /// <summary>When the file was parsed.</summary>
    public DateTime? ParsedAt { get; set; }

    /// <summary>Train Controller version string.</summary>
    public string? TcVersion { get; set; }

    /// <summary>Architecture identifier.</summary>
    public string? Architecture { get; set; }

    /// <summary>MFC schema version.</summary>
    public int? MfcSchemaVersion { get; set; }
}

/// <summary>
/// A single roster item (locomotive or car) extracted from a .pikatc file.
/// </summary>
public class TrainControllerRosterItem
{
    /// <summary>"Locomotive", "Car", or "Unknown".</summary>
    public string ItemType { get; set; } = string.Empty;

    /// <summary>Reporting mark / manufacturer (e.g., "UP", "SW").</summary>
    public string ReportingMark { get; set; } = string.Empty;

    /// <summary>Road name/number.</summary>
    public string RoadNumber { get; set; } = string.Empty;

    /// <summary>Full name: "{reporting_mark} {road_number}".</summary>
    public string FullName { get; set; } = string.Empty;

    /// <summary>Pikatc GUID (hyphenated string).</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>DCC decoder address.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Relative path to .p3d model file.</summary>
    public string? ModelFilePath { get; set; }

    /// <summary>Model scale identifier (e.g., "HO-87").</summary>
    public string? ModelScale { get; set; }

    /// <summary>Rolling stock type classification.</summary>
    public RollingStockType RollingStockType { get; set; }

    /// <summary>Maintenance notes extracted from the roster item.</summary>
    public List<string> MaintenanceNotes { get; set; } = [];

    /// <summary>Whether the item is classified as a car.</summary>
    public bool IsCar { get; set; }

    /// <summary>Consist/train designation extracted from the roster.</summary>
    public string? ConsistName { get; set; }

    /// <summary>Binary offset of the item within the file.</summary>
    public int BinaryOffset { get; set; }

    /// <summary>Classification method used: "RosterField", "RoadNumberPattern", "FilenameToken", "Unknown".</summary>
    public string? ClassificationMethod { get; set; }

    /// <summary>
    /// Name tag extraction source: "Primary", "MetadataName", "r2Fields",
    /// "ConsistBytes", "RunOn", or "Fallback".
    /// </summary>
    public string? NameTagSource { get; set; }

    /// <summary>Freight/car sub-type (e.g., "Boxcar", "Flatcar", "Hopper").</summary>
    public string? SubType { get; set; }

    /// <summary>Date of last service from maintenance records (null if none found).</summary>
    public DateTime? LastServiceDate { get; set; }

    /// <summary>Engine function definitions.</summary>
    public List<string> EngineFunctions { get; set; } = [];

    /// <summary>Flexible metadata for fields not yet mapped to typed properties.</summary>
    public TrainControllerMetadata Metadata { get; set; } = new();
}

/// <summary>
/// Unmapped or flexible metadata extracted from a Train Controller item.
/// </summary>
public class TrainControllerMetadata
{
    /// <summary>Unique identifier of the item.</summary>
    public string? UniqueId { get; set; }

    /// <summary>DCC address from metadata container.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Model file path.</summary>
    public string? ModelFile { get; set; }

    /// <summary>Engine function definitions.</summary>
    public List<string>? EngineFunctions { get; set; }

    /// <summary>Last speed calibration date.</summary>
    public DateTime? LastSpeedCalibration { get; set; }

    /// <summary>Consist unit addresses.</summary>
    public List<string>? ConsistUnits { get; set; }

    /// <summary>Original import timestamp.</summary>
    public DateTime ImportedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Source file format identifier (always "TrainController").</summary>
    public string ImportSource { get; set; } = "TrainController";

    /// <summary>Additional unmapped metadata as key-value pairs.</summary>
    public Dictionary<string, string>? AdditionalData { get; set; }
}

/// <summary>
/// A train schedule extracted from a .pikatc file.
/// </summary>
public class TrainControllerSchedule
{
    /// <summary>Schedule name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Departure station name.</summary>
    public string FromLocation { get; set; } = string.Empty;

    /// <summary>Arrival station name.</summary>
    public string ToLocation { get; set; } = string.Empty;

    /// <summary>"Up" or "Down".</summary>
    public string Direction { get; set; } = string.Empty;

    /// <summary>"Passenger" or "Freight".</summary>
    public string ScheduleType { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Timetable entries (ObjectClass 20) matching this schedule.</summary>
    public string? TimetableEntriesJson { get; set; }

    /// <summary>Sequence number within the schedule.</summary>
    public int SequenceNumber { get; set; }
}

/// <summary>
/// A Train Controller block definition.
/// </summary>
public class TrainControllerBlock
{
    /// <summary>Block name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Whether this is a critical section.</summary>
    public bool? CriticalSection { get; set; }

    /// <summary>Number of feedback contacts.</summary>
    public int FeedbackContactCount { get; set; }

    /// <summary>Number of block markers.</summary>
    public int BlockMarkerCount { get; set; }

    /// <summary>Number of signals.</summary>
    public int SignalCount { get; set; }

    /// <summary>Decoded block marker placements.</summary>
    public string? BlockMarkersJson { get; set; }
    /// <summary>Decoded block indicator placements.</summary>
    public string? BlockIndicatorsJson { get; set; }
    /// <summary>Decoded block signal placements.</summary>
    public string? BlockSignalsJson { get; set; }
    /// <summary>Train speed direction configuration (high byte).</summary>
    public int? SpeedDirection0 { get; set; }
    /// <summary>Maximum speed in MPH (high word).</summary>
    public int? MaxSpeedMph { get; set; }
    /// <summary>Speed tracking mode (low byte).</summary>
    public int? SpeedDirection1 { get; set; }
    /// <summary>Train tracking enabled.</summary>
    public bool? TrainTracking { get; set; }
    /// <summary>Restricted speed in MPH (low word).</summary>
    public int? RestrictedSpeedMph { get; set; }
    /// <summary>Request yellow for blind crossing.</summary>
    public bool? RequestYellow { get; set; }
    /// <summary>Directional entry configuration.</summary>
    public bool[] Bidirectional { get; set; } = [true, true];
}

/// <summary>Coordinates where a block's conducted cells are placed on a panel.</summary>
public class TrainControllerBlockAssignment
{
    /// <summary>Block Name as stored in .pikatc.</summary>
    public string BlockName { get; set; } = string.Empty;

    /// <summary>Block unique identifier (resolved after import).</summary>
    public string? BlockUniqueId { get; set; }

    /// <summary>Grid positions of block-conducted TrackBase elements.</summary>
    public List<(int Col, int Row)> CellPositions { get; set; } = [];

    /// <summary>JSON-serialized indicator positions with types.</summary>
    public string? IndicatorPositionsJson { get; set; }

    /// <summary>Block indicators placed within this block.</summary>
    public List<BlockIndicatorPosition> Indicators { get; set; } = [];

    /// <summary>Block markers placed within this block.</summary>
    public List<BlockMarkerPosition> Markers { get; set; } = [];
}

/// <summary>A block indicator placement with distance from entry.</summary>
public class BlockIndicatorPosition
{
    /// <summary>Pikatc indicator UUID.</summary>
    public string? IndicatorUniqueId { get; set; }

    /// <summary>Indicator type (BidirectionalContact, VirtualContact).</summary>
    public string IndicatorType { get; set; } = string.Empty;

    /// <summary>Distance from block entry in meters.</summary>
    public decimal? DistanceFromEntry { get; set; }

    /// <summary>Ramp distance beyond block boundary in millimeters.</summary>
    public decimal? RampDistance { get; set; }

    /// <summary>Top or Bottom.</summary>
    public string? Alignment { get; set; }
}

/// <summary>A block marker placement (center, limit, custom).</summary>
public class BlockMarkerPosition
{
    /// <summary>Marker type (Center, Limit, Custom).</summary>
    public string MarkerType { get; set; } = string.Empty;

    /// <summary>Position as fraction of block length (0.0 to 1.0).</summary>
    public decimal Position { get; set; }

    /// <summary>Speed limit percentage for this marker.</summary>
    public int? SpeedLimit { get; set; }

    /// <summary>Allowed direction(s): Up, Down, Both.</summary>
    public string? Direction { get; set; }
}

/// <summary>Connector pair linking a Transposition on one panel to a TrackConnector on another.</summary>
public class TrainControllerConnectorPair
{
    /// <summary>Pikatc connector UUID.</summary>
    public string? ConnectorUniqueId { get; set; }

    /// <summary>Connector name.</summary>
    public string ConnectorName { get; set; } = string.Empty;

    /// <summary>Switchboard index of the source panel.</summary>
    public int FromSwitchboardIndex { get; set; }

    /// <summary>Grid column of the source Transposition.</summary>
    public int FromGridCol { get; set; }

    /// <summary>Grid row of the source Transposition.</summary>
    public int FromGridRow { get; set; }

    /// <summary>Switchboard index of the destination panel.</summary>
    public int ToSwitchboardIndex { get; set; }

    /// <summary>Grid column of the destination TrackConnector.</summary>
    public int ToGridCol { get; set; }

    /// <summary>Grid row of the destination TrackConnector.</summary>
    public int ToGridRow { get; set; }

    /// <summary>Direction flag (bit 0 of per-slot byte).</summary>
    public int? Direction { get; set; }

    /// <summary>Connector type.</summary>
    public string? ConnectorType { get; set; }
}

/// <summary>
/// A Train Controller facility (e.g., interchange track).
/// </summary>
public class TrainControllerFacility
{
    /// <summary>Facility name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Facility type.</summary>
    public string FacilityType { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Number of facility operations.</summary>
    public int OperationCount { get; set; }
}

/// <summary>
/// Turnout configuration extracted from a .pikatc file.
/// ObjectClass 8-12 = turnout types.
/// </summary>
public class TrainControllerTurnoutConfig
{
    /// <summary>"Left", "Right", "Slip", "Laps", or "Turntable".</summary>
    public string TurnoutType { get; set; } = "Left";

    /// <summary>Turnout name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID (hyphenated).</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>DCC accessory address.</summary>
    public int? DccAddress { get; set; }

    /// <summary>DCC accessory address 2 (if configured).</summary>
    public int? DccAddress2 { get; set; }

    /// <summary>Normal state identifier.</summary>
    public int NormalState { get; set; }

    /// <summary>Switch time in milliseconds.</summary>
    public int SwitchTimeMs { get; set; }

    /// <summary>Whether position control is configured.</summary>
    public bool HasPositionControl { get; set; }

    /// <summary>Feedback address for position detection.</summary>
    public int? FeedbackAddress { get; set; }

    /// <summary>Maximum speed through on this turnout (mph).</summary>
    public int? MaxSpeedThrough { get; set; }

    /// <summary>Maximum speed diverging on this turnout (mph).</summary>
    public int? MaxSpeedDiverging { get; set; }

    /// <summary>Panel name where the turnout is placed.</summary>
    public string? PanelName { get; set; }

    /// <summary>Grid column position on the panel.</summary>
    public int GridCol { get; set; }

    /// <summary>Grid row position on the panel.</summary>
    public int GridRow { get; set; }

    /// <summary>Index of the panel in the switchboard summary.</summary>
    public int SwitchboardIndex { get; set; }

    /// <summary>Whether the turnout is wired without a physical connection.</summary>
    public bool IsWithoutConnection { get; set; }

    /// <summary>Connection UID for identifying the physical output connection.</summary>
    public uint? ConnectionUid { get; set; }

    /// <summary>Pulse mode for turnout switching.</summary>
    public bool? PulseMode { get; set; }

    /// <summary>Serialized position feedback address as JSON.</summary>
    public string? PositionControlJson { get; set; }

    /// <summary>Speed limits through/diverging as JSON.</summary>
    public string? SpeedLimitsJson { get; set; }

    /// <summary>Signal requests (pre-clear/restricted) as JSON.</summary>
    public string? SignalRequestsJson { get; set; }

    /// <summary>Operations per turnout state as JSON.</summary>
    public string? OperationsPerStateJson { get; set; }

    /// <summary>Condition tree (AND/OR logic) as JSON.</summary>
    public string? ConditionTreeJson { get; set; }

    /// <summary>Output configuration bitmask.</summary>
    public int? OutputConfiguration { get; set; }
}

/// <summary>
/// Signal configuration extracted from a .pikatc file.
/// ObjectClass 19 (Controls) = signal.
/// </summary>
public class TrainControllerSignalConfig
{
    /// <summary>Signal style or name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>"Two", "Three", "Four", or "Five".</summary>
    public string SignalType { get; set; } = "Two";

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Signal DCC address.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Number of aspects: 2, 3, 4, or 5.</summary>
    public int AspectCount { get; set; } = 2;

    /// <summary>Panel grid column position.</summary>
    public int GridCol { get; set; }

    /// <summary>Panel grid row position.</summary>
    public int GridRow { get; set; }

    /// <summary>Index of the panel in the switchboard summary.</summary>
    public int SwitchboardIndex { get; set; }

    /// <summary>Signal style identifier.</summary>
    public string? SignalStyle { get; set; }

    /// <summary>Whether the signal is stop-restricted.</summary>
    public bool? StopRestricted { get; set; }

    /// <summary>Serialized position feedback address as JSON.</summary>
    public string? PositionControlJson { get; set; }

    /// <summary>Condition tree (AND/OR logic) as JSON.</summary>
    public string? ConditionTreeJson { get; set; }
}

/// <summary>
/// Feedback wiring extracted from a .pikatc file.
/// ObjectClass 4 (FeedbackControls) = feedback detector.
/// </summary>
public class TrainControllerFeedbackWiring
{
    /// <summary>Feedback sensor name.</summary>
    public string SensorName { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? SensorUniqueId { get; set; }

    /// <summary>DCC accessory address for feedback.</summary>
    public int? FeedbackAddress { get; set; }

    /// <summary>Feedback input port number.</summary>
    public int? Input { get; set; }

    /// <summary>Feedback mode.</summary>
    public string? FeedbackMode { get; set; }

    /// <summary>Reset mode (defaults to "Auto").</summary>
    public string ResetMode { get; set; } = "Auto";

    /// <summary>Block name this feedback observes.</summary>
    public string? BlockName { get; set; }

    /// <summary>Block unique ID (resolved after import).</summary>
    public string? BlockUniqueId { get; set; }

    /// <summary>Auto-reset delay in milliseconds.</summary>
    public int? ResetPeriodMs { get; set; }

    /// <summary>Panel grid column position.</summary>
    public int GridCol { get; set; }

    /// <summary>Panel grid row position.</summary>
    public int GridRow { get; set; }

    /// <summary>Index of the panel in the switchboard summary.</summary>
    public int SwitchboardIndex { get; set; }

    /// <summary>Panel name where feedback detector is placed.</summary>
    public string? PanelName { get; set; }

    /// <summary>Whether the feedback is wired without a physical connection.</summary>
    public bool IsWithoutConnection { get; set; }

    /// <summary>Connection UID for identifying the physical input connection.</summary>
    public uint? ConnectionUid { get; set; }

    /// <summary>Memory mode: Standard, ShortMemory, or LongMemory.</summary>
    public string? MemoryMode { get; set; }

    /// <summary>Memory period in milliseconds.</summary>
    public int? MemoryPeriodMs { get; set; }

    /// <summary>Reference indicator UUID for distance calculations.</summary>
    public string? ReferenceIndicatorId { get; set; }

    /// <summary>Whether toggle flag is enabled.</summary>
    public bool? ToggleFlag { get; set; }

    /// <summary>Normal sensor state (0 or 1).</summary>
    public int? NormalState { get; set; }

    /// <summary>Whether forced reset is enabled.</summary>
    public bool? ForcedResetFlag { get; set; }

    /// <summary>Operations triggered when the sensor goes active as JSON.</summary>
    public string? OperationsOnActivateJson { get; set; }

    /// <summary>Operations triggered when the sensor deactivates as JSON.</summary>
    public string? OperationsOnDeactivateJson { get; set; }

    /// <summary>Condition tree (AND/OR logic) as JSON.</summary>
    public string? ConditionTreeJson { get; set; }

    /// <summary>Track elements highlighted when feedback triggers as JSON.</summary>
    public string? HighlightedTrackElementsJson { get; set; }

    /// <summary>Digital system number for this feedback input.</summary>
    public int? DigitalSystemId { get; set; }
}

/// <summary>
/// Route path extracted from a .pikatc file.
/// ObjectClass 1 (RouteTrackElement) = route path element.
/// </summary>
public class TrainControllerRoutePath
{
    /// <summary>Route path name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>DCC address for route control.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Maximum speed allowed on this route.</summary>
    public int? MaxSpeed { get; set; }

    /// <summary>Time delay between individual turnout switches in ms.</summary>
    public int? DelayBetweenTurnoutsMs { get; set; }

    /// <summary>List of turnout positions controlled by this route.</summary>
    public List<RoutePathTurnoutPosition> TurnoutPositions { get; set; } = [];

    /// <summary>Panel grid column position.</summary>
    public int GridCol { get; set; }

    /// <summary>Panel grid row position.</summary>
    public int GridRow { get; set; }

    /// <summary>Index of the panel in the switchboard summary.</summary>
    public int SwitchboardIndex { get; set; }

    /// <summary>Track path definition as JSON.</summary>
    public string? TrackPathJson { get; set; }

    /// <summary>Turnout states when this route is active as JSON.</summary>
    public string? TurnoutStatesJson { get; set; }

    /// <summary>GUID of the starting block.</summary>
    public string? StartBlockId { get; set; }

    /// <summary>GUID of the destination block.</summary>
    public string? DestinationBlockId { get; set; }

    /// <summary>Operations to execute on activation as JSON.</summary>
    public string? ActivateOperationsJson { get; set; }

    /// <summary>Operations to execute on deactivation as JSON.</summary>
    public string? DeactivateOperationsJson { get; set; }

    /// <summary>Condition tree (AND/OR logic) as JSON.</summary>
    public string? ConditionTreeJson { get; set; }

    /// <summary>Semicolon-separated list of trains allowed on this route.</summary>
    public string? TrainFilter { get; set; }
}

/// <summary>A turnout position controlled by a route path.</summary>
public class RoutePathTurnoutPosition
{
    /// <summary>Pikatc GUID of the turnout.</summary>
    public string? TurnoutUniqueId { get; set; }

    /// <summary>Required turnout position.</summary>
    public int Position { get; set; }
}

/// <summary>
/// Turntable configuration extracted from a .pikatc file.
/// ObjectClass 14 (TurntableTVector) = turntable/traversing bridge.
/// </summary>
public class TrainControllerTurntableConfig
{
    /// <summary>Turntable name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>"Turntable" or "Traversing Bridge".</summary>
    public string Mode { get; set; } = "Turntable";

    /// <summary>Physical model of turntable/bridge.</summary>
    public string ControllerType { get; set; } = "Generic";

    /// <summary>"Horizontal" or "Vertical".</summary>
    public string Orientation { get; set; } = "Horizontal";

    /// <summary>Maximum number of departure tracks.</summary>
    public int MaxTracks { get; set; } = 24;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Digital system identifier.</summary>
    public int? DigitalSystemId { get; set; }

    /// <summary>DCC accessory address.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Number of DCC addresses consumed (2 for traversing bridges).</summary>
    public int? DccAddressCount { get; set; }

    /// <summary>Panel grid width in columns.</summary>
    public int GridWidth { get; set; }

    /// <summary>Panel grid height in rows.</summary>
    public int GridHeight { get; set; }

    /// <summary>Panel grid column position.</summary>
    public int GridCol { get; set; }

    /// <summary>Panel grid row position.</summary>
    public int GridRow { get; set; }

    /// <summary>Current heading/position.</summary>
    public int? CurrentPosition { get; set; }

    /// <summary>Turn motor run time in milliseconds.</summary>
    public int? TurnTimeMs { get; set; }

    /// <summary>Turn motor step delay in milliseconds.</summary>
    public int? StepTimeMs { get; set; }

    /// <summary>Generic switch time in milliseconds.</summary>
    public int? SwitchTimeMs { get; set; }

    /// <summary>GUID of the bridge block element.</summary>
    public string? BridgeBlockId { get; set; }

    /// <summary>Whether paternoster behavior is enabled.</summary>
    public bool PaternosterEnabled { get; set; }

    /// <summary>Serialized departing track configuration as JSON.</summary>
    public string? TrackExitsJson { get; set; }

    /// <summary>DCC feedback address.</summary>
    public int? FeedbackAddress { get; set; }

    /// <summary>Feedback address count for traversing bridge position feedback.</summary>
    public int? FeedbackAddressCount { get; set; }
}

/// <summary>A track exit on a turntable's disc.</summary>
public class TurntableTrackExitDto
{
    /// <summary>Exit position on the disc (heading slot).</summary>
    public int Position { get; set; }

    /// <summary>Name of exit track.</summary>
    public string? Name { get; set; }

    /// <summary>Whether this exit is enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Position of opposite exit, or null if not reversed.</summary>
    public int? OppositePosition { get; set; }

    /// <summary>GUID of the track element attached to this exit.</summary>
    public string? TrackElementId { get; set; }
}

/// <summary>
/// Hidden yard configuration extracted from a .pikatc file.
/// ObjectClass 6 (HiddenyardTransposition) = hidden yard transposition.
/// </summary>
public class TrainControllerHiddenYardConfig
{
    /// <summary>Hidden yard name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Name of the entry block.</summary>
    public string? EntryBlockName { get; set; }

    /// <summary>Name of the exit block.</summary>
    public string? ExitBlockName { get; set; }

    /// <summary>Semicolon-separated track numbers in this hidden yard.</summary>
    public string? TrackNamesJson { get; set; }

    /// <summary>"2ln" or "3ln" (2-line or 3-line entity per track).</summary>
    public string? Mode { get; set; }

    /// <summary>Number of numbered tracks.</summary>
    public int? TrackCount { get; set; }

    /// <summary>Panel grid column position.</summary>
    public int GridCol { get; set; }

    /// <summary>Panel grid row position.</summary>
    public int GridRow { get; set; }

    /// <summary>Index of the panel in the switchboard summary.</summary>
    public int SwitchboardIndex { get; set; }
}

/// <summary>
/// Booster configuration extracted from a .pikatc file.
/// </summary>
public class TrainControllerBoosterConfig
{
    /// <summary>Booster model name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Device type (Booster or Detector).</summary>
    public string DeviceType { get; set; } = "Booster";

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Manufacturer name.</summary>
    public string? Make { get; set; }

    /// <summary>Model identifier.</summary>
    public string? Model { get; set; }

    /// <summary>DCC address of this booster.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Amperage threshold that triggers overcurrent detection.</summary>
    public decimal? TripCurrentAmps { get; set; }

    /// <summary>Time in milliseconds before the short is confirmed.</summary>
    public int? TripTimeMs { get; set; }

    /// <summary>Whether the booster automatically resets after a trip.</summary>
    public bool AutoReset { get; set; }

    /// <summary>Number of automatic reset attempts.</summary>
    public int? AutoRetryCount { get; set; }

    /// <summary>JSON-serialized list of track segment assignments this booster protects.</summary>
    public string? TrackSegmentsJson { get; set; }

    /// <summary>List of track segment IDs this booster protects.</summary>
    public List<string> TrackSegmentIds { get; set; } = [];
}

/// <summary>
/// Cabinet configuration extracted from a .pikatc file.
/// </summary>
public class TrainControllerCabinetConfig
{
    /// <summary>Cabinet name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Serialized list of route definitions as JSON.</summary>
    public string? RouteTableJson { get; set; }

    /// <summary>Serialized list of cabinet light assignments as JSON.</summary>
    public string? SignalAssignmentsJson { get; set; }

    /// <summary>Whether approach locking is enabled.</summary>
    public bool? ApproachLocking { get; set; }
}

/// <summary>
/// Crossing gate configuration extracted from a .pikatc file.
/// </summary>
public class TrainControllerCrossingGateConfig
{
    /// <summary>Gate name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>DCC address for gate motor control.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Time in milliseconds from warning start to gate operation.</summary>
    public int? WarningTimeMs { get; set; }

    /// <summary>Whether the gate triggers automatically based on position.</summary>
    public bool AutoTrigger { get; set; }

    /// <summary>Panel grid column position.</summary>
    public int GridCol { get; set; }

    /// <summary>Panel grid row position.</summary>
    public int GridRow { get; set; }

    /// <summary>Gate mechanism sequence (e.g., "LRF" = Left, Right, or Full).</summary>
    public string? GateSequence { get; set; }

    /// <summary>Whether the crossing has warning bells.</summary>
    public bool? HasBells { get; set; }

    /// <summary>Index of the panel in the switchboard summary.</summary>
    public int SwitchboardIndex { get; set; }

    /// <summary>List of track segment IDs that trigger the gate.</summary>
    public List<string> TrackSegmentIds { get; set; } = [];
}

/// <summary>
/// Cargo configuration extracted from a .pikatc file.
/// </summary>
public class TrainControllerCargoConfig
{
    /// <summary>Cargo name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>"Freight", "Passenger", or "Fuel".</summary>
    public string FreightType { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Associated loading point name.</summary>
    public string? LoadingPointName { get; set; }

    /// <summary>Activity type: Load, Unload, Transfer, or None.</summary>
    public string? Activity { get; set; }

    /// <summary>Weight of a single item.</summary>
    public decimal? Weight { get; set; }

    /// <summary>Whether this cargo can share a car with other cargo types.</summary>
    public bool? Mixable { get; set; }

    /// <summary>Whether this is passenger traffic.</summary>
    public bool? IsPassenger { get; set; }

    /// <summary>Whether this cargo represents fuel.</summary>
    public bool? IsFuel { get; set; }
}

/// <summary>
/// Virtual contact configuration extracted from a .pikatc file.
/// Additional types: ObjectClass 0 (VirtualCrossing), 2 (VirtualFeedback), 3 (VirtualRouteTrackElement).
/// </summary>
public class TrainControllerVirtualContact
{
    /// <summary>Virtual contact name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>ReferenceIndicator UUID for offset measurement.</summary>
    public string? ReferenceIndicatorId { get; set; }

    /// <summary>Distance offset in timeline meters from the reference indicator.</summary>
    public decimal DistanceOffset { get; set; }

    /// <summary>Head or Tail.</summary>
    public string Alignment { get; set; } = "Head";

    /// <summary>"UpAndDown", "Up", or "Down".</summary>
    public string? TriggerDirection { get; set; }

    /// <summary>Panel grid column position.</summary>
    public int GridCol { get; set; }

    /// <summary>Panel grid row position.</summary>
    public int GridRow { get; set; }

    /// <summary>Index of the panel in the switchboard summary.</summary>
    public int SwitchboardIndex { get; set; }

    /// <summary>JSON-serialized list of VirtualContactReference via DTOs from ObjectClass 24 XML.</summary>
    public string? ReferencesJson { get; set; }

    /// <summary>Memory mode: Standard, ShortMemory, or LongMemory.</summary>
    public string? MemoryMode { get; set; }

    /// <summary>Memory period in milliseconds.</summary>
    public int? MemoryPeriodMs { get; set; }

    /// <summary>Normal state: 0 = inactive, 1 = active.</summary>
    public int? NormalState { get; set; }
}

/// <summary>
/// Turnout state requirement for a virtual contact reference.
/// </summary>
public class TurnoutStateRequirementDto
{
    /// <summary>Pikatc UUID of the required turnout.</summary>
    public string? TurnoutId { get; set; }

    /// <summary>Required turnout state: 0 or 1.</summary>
    public int RequiredState { get; set; }
}

/// <summary>
/// A single reference point for a virtual contact.
/// </summary>
public class VirtualContactReferenceDto
{
    /// <summary>Reference direction: 1=UpperLeft, 2=UpperRight, 3=LowerLeft, 4=LowerRight.</summary>
    public int Direction { get; set; }

    /// <summary>ReferenceIndicator UUID.</summary>
    public string? ReferenceIndicatorId { get; set; }

    /// <summary>Distance from reference indicator in millimeters.</summary>
    public int DistanceMm { get; set; }

    /// <summary>Head or Tail alignment.</summary>
    public string? Alignment { get; set; } = "Head";
}

/// <summary>
/// Counter configuration extracted from a .pikatc file.
/// ObjectClass 23 (OnboardScript) = counter element placed on panel.
/// </summary>
public class TrainControllerCounterConfig
{
    /// <summary>Counter name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>DCC address for remote counter display.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Current counter value.</summary>
    public int? CurrentValue { get; set; }

    /// <summary>Initial counter value on startup.</summary>
    public int? StartValue { get; set; }

    /// <summary>Threshold above which output is active.</summary>
    public int? ThresholdOn { get; set; }

    /// <summary>Threshold below which output is inactive.</summary>
    public int? ThresholdOff { get; set; }

    /// <summary>Value at which the on-conditions are triggered.</summary>
    public int? SwitchOnValue { get; set; }

    /// <summary>Value at which the off-conditions are triggered.</summary>
    public int? SwitchOffValue { get; set; }

    /// <summary>Condition tree (AND/OR logic) as JSON for when the counter increments.</summary>
    public string? IncrementTrigger { get; set; }

    /// <summary>Condition tree (AND/OR logic) as JSON for when the counter decrements.</summary>
    public string? DecrementTrigger { get; set; }

    /// <summary>Panel grid column position.</summary>
    public int GridCol { get; set; }

    /// <summary>Panel grid row position.</summary>
    public int GridRow { get; set; }

    /// <summary>Index of the panel in the switchboard summary.</summary>
    public int SwitchboardIndex { get; set; }

    /// <summary>Symbol character index for counter rendering.</summary>
    public int? SymbolIndex { get; set; }
}

/// <summary>
/// Engine function definition extracted from a .pikatc file or binary members.
/// </summary>
public class TrainControllerEngineFunction
{
    /// <summary>Function name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Whether the function is active.</summary>
    public bool IsActive { get; set; }

    /// <summary>Function number.</summary>
    public int FunctionNumber { get; set; }
}

/// <summary>
/// Variable or macro definition extracted from a .pikatc file.
/// </summary>
public class TrainControllerVariable
{
    /// <summary>Variable or macro name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>True if this is a macro (clusterable operation sequence).</summary>
    public bool IsMacro { get; set; }

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Data type of the variable (for regular variables).</summary>
    public string? VariableType { get; set; }

    /// <summary>Object class identifier.</summary>
    public string ObjectClass { get; set; } = string.Empty;

    /// <summary>Default value (for regular variables).</summary>
    public string? DefaultValue { get; set; }

    /// <summary>Group name (for regular variables).</summary>
    public string? GroupName { get; set; }

    /// <summary>Serialized macro steps as JSON (for macros).</summary>
    public string? MacroStepsJson { get; set; }

    /// <summary>Start type: StartMode, Trigger, or Periodic (for macros).</summary>
    public string? TriggerType { get; set; }

    /// <summary>Condition tree as JSON (for conditional macros).</summary>
    public string? ConditionTreeJson { get; set; }
}

/// <summary>
/// Train group (consist) definition extracted from a .pikatc file.
/// </summary>
public class TrainControllerTrainGroup
{
    /// <summary>Consist/train group name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>System-defined consist (e.g., "ALL TRAINS", "PASSENGER TRAINS").</summary>
    public bool IsSystemGroup { get; set; }

    /// <summary>List of roster item names that belong to this consist.</summary>
    public List<string> MemberNames { get; set; } = [];

    /// <summary>Serialized member GUIDs as JSON (for re-linking).</summary>
    public string? MemberGuidsJson { get; set; }

    /// <summary>Number of members in this consist.</summary>
    public int? MemberCount { get; set; }
}

/// <summary>
/// Consist definition extracted from a .pikatc file.
/// </summary>
public class TrainControllerConsist
{
    /// <summary>Consist name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pikatc GUID.</summary>
    public string? TrainControllerUniqueId { get; set; }

    /// <summary>Names of the locomotives in this consist.</summary>
    public List<string> LocomotiveNames { get; set; } = [];

    /// <summary>Names of the cars in this consist.</summary>
    public List<string> CarNames { get; set; } = [];

    /// <summary>Total number of locomotives and cars.</summary>
    public int TotalMemberCount => LocomotiveNames.Count + CarNames.Count;

    /// <summary>Serialized member GUIDs as JSON.</summary>
    public string? MemberGuidsJson { get; set; }

    /// <summary>Serialized locomotive GUIDs as JSON.</summary>
    public string? LocomotiveGuidsJson { get; set; }

    /// <summary>Serialized car GUIDs as JSON.</summary>
    public string? CarGuidsJson { get; set; }

    /// <summary>Number of members in this consist.</summary>
    public int? MemberCount { get; set; }
}

/// <summary>
/// Switchboard panel layout summary from a .pikatc file.
/// Describes the visual graphical user interface (GUI) element structure and grid positions.
/// </summary>
public class TrainControllerSwitchboardSummary
{
    /// <summary>Total number of elements across all panels.</summary>
    public int TotalElements { get; set; }

    /// <summary>Grid width in layout columns.</summary>
    public int GridWidth { get; set; }

    /// <summary>Grid height in layout rows.</summary>
    public int GridHeight { get; set; }

    /// <summary>Grid left by layout column.</summary>
    public int MinCol { get; set; }

    /// <summary>Grid top by layout row.</summary>
    public int MinRow { get; set; }

    /// <summary>Number of track segment (drill-down block) elements.</summary>
    public int BlockMarkers { get; set; }

    /// <summary>Number of sensor feedback contacts (turnout states, block occupancy, crossing state).</summary>
    public int FeedbackContacts { get; set; }

    /// <summary>Number of aspect indicator (signal aspect) elements.</summary>
    public int Signals { get; set; }

    /// <summary>Number of turnout elements across all panels.</summary>
    public int Turnouts { get; set; }

    /// <summary>Number of track path elements across all panels.</summary>
    public int TrackElements { get; set; }

    /// <summary>Number of control elements across all panels.</summary>
    public int ControlElements { get; set; }

    /// <summary>Ordered list of element type names, one per panel.</summary>
    public List<string> ElementTypes { get; set; } = [];

    /// <summary>Switchboard panels.</summary>
    public List<TcSwitchboardPanel> Panels { get; set; } = [];

    /// <summary>
    /// Raw switchboard element entries for visual connection resolution.
    /// </summary>
    public List<TrainControllerSwitchboardElement> Elements { get; set; } = [];

    /// <summary>Visual connections between elements.</summary>
    public HashSet<(int FromCol, int FromRow, int ToCol, int ToRow, int Direction)> VisualConnections { get; set; } = [];
}

/// <summary>
/// A single raw switchboard element parsed from embedded XML12.
/// </summary>
public class TrainControllerSwitchboardElement
{
    /// <summary>Element type (0=TrackPath, 1=Turnout, 2=Sensor, 3=BlockMarker, 4=Indicator, 5=Crossing, 8=Control).</summary>
    public TcSwitchboardElementType ElementType { get; set; }

    /// <summary>Sub-type class name (e.g., "roller_Straight", "roller_sensor", "roller_TurnoutButton").</summary>
    public string ClassName { get; set; } = string.Empty;

    /// <summary>Source grid column of the first endpoint.</summary>
    public int FromCol { get; set; }

    /// <summary>Source grid row of the first endpoint.</summary>
    public int FromRow { get; set; }

    /// <summary>Destination grid column of the second endpoint.</summary>
    public int ToCol { get; set; }

    /// <summary>Destination grid row of the second endpoint.</summary>
    public int ToRow { get; set; }

    /// <summary>Binary offset of the element's first occurrence in the file.</summary>
    public int BinaryOffset { get; set; }

    /// <summary>Human-readable element name.</summary>
    public string? Name { get; set; }

    /// <summary>DCC address for sensors, turnouts, and signals.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Unique GUID identifier within the published XML.</summary>
    public string? TcGuid { get; set; }

    /// <summary>Switchboard panel index this element belongs to.</summary>
    public int SwitchboardIndex { get; set; }

    /// <summary>When true, the element is a block segment block marker (not a track path piece).</summary>
    public bool IsBlockSegment { get; set; }
}

/// <summary>
/// A switchboard panel in a Train Controller layout.
/// </summary>
public class TcSwitchboardPanel
{
    /// <summary>Panel index.</summary>
    public int Index { get; set; }

    /// <summary>Panel name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Top of the panel's bounding box in grid rows.</summary>
    public int MinRow { get; set; }

    /// <summary>Bottom of the panel's bounding box in grid rows.</summary>
    public int MaxRow { get; set; }

    /// <summary>Left of panel's bounding box in grid columns.</summary>
    public int MinCol { get; set; }

    /// <summary>Right of panel's bounding box in grid columns.</summary>
    public int MaxCol { get; set; }

    /// <summary>Number of elements on the panel.</summary>
    public int ElementCount { get; set; }

    /// <summary>Grid width at this panel in layout columns.</summary>
    public int GridWidth { get; set; }

    /// <summary>Grid height at this panel in layout rows.</summary>
    public int GridHeight { get; set; }
}
