namespace NorraTia.Application.Interfaces;

/// <summary>
/// Kind of object that can be inspected.
/// </summary>
public enum InspectableObjectType
{
    Train,
    Block,
    Turnout,
    Signal,
    Facility,
    Schedule,
    Macro,
    Variable,
    Route,
    AutoTrain,
}

/// <summary>
/// Kind of macro action.
/// </summary>
public enum MacroActionType
{
    /// <summary>
    /// Values are grouped in tens by kind: motion, variables (10s), waits (20s), flow (30s),
    /// auto-train (40s), media (50s), macros (60s). New actions go in their group's gap so stored
    /// values stay valid.
    /// </summary>
    SetSpeed = 1,
    SetDirection = 2,
    EmergencyStop = 3,
    ThrowTurnout = 4,
    SetSignal = 5,
    SetRoute = 6,
    SetVariable = 10,
    IncrementVariable = 11,
    DecrementVariable = 12,
    Wait = 20,
    WaitForCondition = 21,
    /// <summary>
    /// Loop, Conditional and Group hold nested actions.
    /// </summary>
    Loop = 30,
    Conditional = 31,
    Group = 32,
    StartAutoTrain = 40,
    StopAutoTrain = 41,
    PauseAutoTrain = 42,
    ResumeAutoTrain = 43,
    PlaySound = 50,
    LogMessage = 51,
    ExecuteMacro = 60,
    Custom = 100,
}

/// <summary>
/// Whether all or any conditions must match.
/// </summary>
public enum MatchMode
{
    /// <summary>
    /// All (0) is the default, requiring every condition.
    /// </summary>
    All,
    Any,
}

/// <summary>
/// Kind of monitor.
/// </summary>
public enum MonitorType
{
    /// <summary>
    /// Starts at 1, so 0 marks an unset monitor type.
    /// </summary>
    Feedback = 1,
    Keyboard,
    Operation,
    Condition,
    Variable,
}

/// <summary>
/// Kind of operation step.
/// </summary>
public enum OperationType
{
    /// <summary>
    /// Grouped in tens like MacroActionType, but the numbers differ between the two enums; do not
    /// cast one to the other.
    /// </summary>
    NoOp = 0,
    Info = 1,
    Group = 10,
    Prerequisite = 11,
    WaitForCondition = 12,
    WaitForTime = 13,
    ConditionalLoop = 20,
    CountingLoop = 21,
    TimeLoop = 22,
    /// <summary>
    /// Break and Continue only have meaning inside a loop operation.
    /// </summary>
    Break = 23,
    Continue = 24,
    Selection = 30,
    RandomOrder = 31,
    Probability = 32,
    SetSpeed = 40,
    SetDirection = 41,
    EmergencyStop = 42,
    SetTurnout = 43,
    SetSignal = 44,
    ActivateRoute = 45,
    WaitAtMarker = 46,
    SetVariable = 50,
    IncrementVariable = 51,
    DecrementVariable = 52,
    ToggleVariable = 53,
    PlaySound = 60,
    SetLighting = 61,
    ToggleFunction = 62,
    SendMessage = 63,
    StartSchedule = 70,
    StopSchedule = 71,
    StartMacro = 72,
    Custom = 100,
}

/// <summary>
/// Outcome of a runtime authority decision.
/// </summary>
public enum RuntimeAuthorityOutcome
{
    /// <summary>
    /// SimOnly is the default (0).
    /// </summary>
    SimOnly,
    Physical,
    Unavailable,
    /// <summary>
    /// The names the event subscriber and the gated hardware adapter read are aliases: the
    /// simulator's state (SimOnly) is also Simulated and DigitalTwinLive, and the hardware's
    /// (Physical) is also Authoritative and PhysicalLayerPlugin.
    /// </summary>
    Simulated = SimOnly,
    Authoritative = Physical,
    DigitalTwinLive = SimOnly,
    PhysicalLayerPlugin = Physical,
}

/// <summary>
/// Role of a block in spontaneous runs.
/// </summary>
public enum SpontaneousBlockRole
{
    /// <summary>
    /// A block marked StartOnly is never a destination, and DestinationOnly is never a start.
    /// </summary>
    StartOnly,
    DestinationOnly,
    Both,
}

/// <summary>
/// Kind of spontaneous run event.
/// </summary>
public enum SpontaneousRunEventType
{
    RunTriggered,
    RunStarted,
    RunCompleted,
    RunCancelled,
    RunFailed,
    NoEligibleTrains,
    NoEligibleBlocks,
}

/// <summary>
/// Status of a spontaneous run.
/// </summary>
public enum SpontaneousRunStatus
{
    /// <summary>
    /// Completed, Cancelled and Failed are end states.
    /// </summary>
    Pending,
    Running,
    Completed,
    Cancelled,
    Failed,
}

/// <summary>
/// Kind of timer event.
/// </summary>
public enum TimerEventType
{
    Started,
    Expired,
    Stopped,
    Reset,
    Cancelled,
    RepeatFired,
}

/// <summary>
/// Timer mode.
/// </summary>
public enum TimerMode
{
    /// <summary>
    /// OneShot (0) is the default mode.
    /// </summary>
    OneShot,
    Repeating,
    RandomDelay,
    Countdown,
}

/// <summary>
/// Kind of trigger.
/// </summary>
public enum TriggerType
{
    Condition,
    Time,
    BlockEntry,
    BlockExit,
    TrainStart,
    TrainStop,
    ScheduleComplete,
    /// <summary>
    /// Manual is for triggers fired by hand rather than by layout state.
    /// </summary>
    Manual,
}
