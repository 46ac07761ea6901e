namespace NorraTia.Application.Interfaces;

/// <summary>
/// Kind of interlocking event.
/// </summary>
public enum InterlockEventType
{
    /// <summary>
    /// Events are paired for set and clear, except TimeReleaseExpired and the permission results.
    /// </summary>
    Locked,
    Unlocked,
    ApproachLockSet,
    ApproachLockCleared,
    RouteLocked,
    RouteReleased,
    TimeReleaseExpired,
    PermissionDenied,
    PermissionGranted,
}

/// <summary>
/// Kind of interlock.
/// </summary>
public enum InterlockType
{
    TurnoutToTurnout,
    SignalToTurnout,
    RouteInterlock,
    ApproachLock,
    TimeRelease,
    ConditionalLock,
    ManualLock,
    FieldInterlock,
}

/// <summary>
/// Position of an interlocking lever.
/// </summary>
public enum LeverPosition
{
    /// <summary>
    /// Normal is 0, the default lever position.
    /// </summary>
    Normal,
    Reverse,
}

/// <summary>
/// Kind of interlocking lever.
/// </summary>
public enum LeverType
{
    Signal,
    Switch,
    DerailOrLock,
    FacingPointLock,
    Spare,
}

/// <summary>
/// Kind of lock applied to an element.
/// </summary>
public enum LockType
{
    Manual,
    Route,
    Approach,
    TimeRelease,
    Conditional,
    Field,
}

/// <summary>
/// Signal aspect shown by an interlocking plant.
/// </summary>
public enum PlantSignalAspect
{
    /// <summary>
    /// Aspects run from most to least restrictive; ordinal comparison gives restriction order.
    /// </summary>
    Stop,
    Restricting,
    Approach,
    Clear,
}

/// <summary>
/// Kind of route event.
/// </summary>
public enum RouteEventType
{
    RouteSet,
    RouteCleared,
    RouteConflict,
    RouteFleeted,
    ElementReleased,
    AutoReleaseExpired,
    TrainCleared,
}

/// <summary>
/// How a set route is released.
/// </summary>
public enum RouteReleaseMode
{
    Manual,
    Automatic,
    Timer,
    SectionBySection,
}

/// <summary>
/// Status of a route.
/// </summary>
public enum RouteStatus
{
    /// <summary>
    /// Statuses follow the life of a route from idle to release.
    /// </summary>
    Idle,
    Requested,
    Setting,
    Set,
    Occupied,
    Released,
}

/// <summary>
/// Kind of route.
/// </summary>
public enum RouteType
{
    Main,
    Shunting,
    CallOn,
}

/// <summary>
/// Block signaling rule.
/// </summary>
public enum SignalingRule
{
    /// <summary>
    /// Values equal the number of blocks in the rule (2, 3, 4); Ctc is 10 so it cannot be mistaken
    /// for a block count.
    /// </summary>
    TwoBlock = 2,
    ThreeBlock = 3,
    FourBlock = 4,
    Ctc = 10,
}

/// <summary>
/// Position of a switch.
/// </summary>
public enum SwitchPosition
{
    /// <summary>
    /// Normal is 0, the default position.
    /// </summary>
    Normal,
    Reverse,
}
