/*
 * Holds the settable configuration of a turntable or paternoster element, plus its generic
 * operation lists, as plain classes whose defaults apply when a value is not set.
 */
namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>Single turntable element.</summary>
public class TurntableConfig
{
    // — Grid —
    public int GridWidth { get; set; }
    public int GridHeight { get; set; }
    /// <summary>
    /// Mode, ControllerType, Orientation and PaternosterDirection are plain strings with defaults,
    /// not enums, so any text given is stored as it is.
    /// </summary>
    public string Mode { get; set; } = "Turntable"; // Turntable | Paternoster

    // — Controller —
    public string ControllerType { get; set; } = "Generic"; // Fka | Generic
    public int DigitalSystemId { get; set; }
    public int DccAddress { get; set; }
    /// <summary>
    /// DccAddressCount defaults to 1, so a controller on a single DCC address needs no setting
    /// here.
    /// </summary>
    public int DccAddressCount { get; set; } = 1;

    // — Mechanical —
    public string Orientation { get; set; } = "Horizontal"; // Horizontal | Vertical
    public int MaxTracks { get; set; } = 24;
    public int CurrentPosition { get; set; }

    // — Timing —
    public int TurnTimeMs { get; set; }          // full 180° rotation
    /// <summary>
    /// Like TurnTimeMs, the step and switch times are in milliseconds and are 0 unless set.
    /// </summary>
    public int StepTimeMs { get; set; }          // inter-exit step
    public int SwitchTimeMs { get; set; }        // bridge-track switch

    // — Paternoster —
    public bool PaternosterEnabled { get; set; }
    public string PaternosterDirection { get; set; } = "Clockwise"; // Clockwise | CounterClockwise

    // — Track Exits —
    public List<TurntableTrackExit> TrackExits { get; set; } = [];

    // — Track Segment Connections —
    public List<TurntableSegment> Segments { get; set; } = [];
    /// <summary>
    /// Null when no block is assigned to the bridge.
    /// </summary>
    public Guid? BridgeBlockId { get; set; }

    // — Direction Tracking —
    public bool AutoTrackDirection { get; set; }
    public string? AutoTrackDirTrainDescriptor { get; set; }

    // — Position Feedback —
    public TurntableFeedback? PositionFeedback { get; set; }

    // — Generic Operations —
    public TurntableGenericOps? GenericOperations { get; set; }

    // — Condition Tree —
    public ConditionTree? ConditionTree { get; set; }
}

/// <summary>
/// Holds one list of element operations per turntable action. Each list starts empty, so an action
/// with nothing configured has an empty list rather than null.
/// </summary>
public class TurntableGenericOps
{
    public List<ElementOperation> Stop { get; set; } = [];
    public List<ElementOperation> TurnCcw { get; set; } = [];
    public List<ElementOperation> TurnCw { get; set; } = [];
    public List<ElementOperation> MoveCcw { get; set; } = [];
    public List<ElementOperation> MoveCw { get; set; } = [];
    public List<ElementOperation> StepPrev { get; set; } = [];
    public List<ElementOperation> StepNext { get; set; } = [];
    public List<ElementOperation> GoCcw { get; set; } = [];
    public List<ElementOperation> GoCw { get; set; } = [];
}
