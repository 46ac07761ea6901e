namespace NorraTia.Application.DTOs.TrainController;

/// <summary>
/// Discriminator for switchboard element kinds. 87 types covering the full Train Control
/// switchboard surface (tracks, signals, sensors, contacts, switches, visuals).
/// </summary>
public enum TcSwitchboardElementType
{
    /// <summary>
    /// No explicit values; members are numbered by position, so inserting one shifts every later
    /// value.
    /// </summary>
    Straight,
    Curve,
    Stub,
    TurnoutLeft,
    TurnoutRight,
    DoubleSlip,
    SwitchCrossover,
    ContactSwitch,
    SpecialSwitch,
    Switch,
    SignalFour,
    SignalTwo,
    SignalThree,
    SignalHp0Hp1,
    SignalHp0Hp1Hp2,
    FeedbackContact,
    FeedbackBlock,
    BlockMarker,
    Flagman,
    Gate,
    CrossingGate,
    PushButton,
    ToggleSwitch,
    OnOffSwitch,
    Route,
    Text,
    TrafficBox,
    Counter,
    OffPageConnector,
    Link,
    BridgeDiagonal,
    BridgeVertical,
    Bridge,
    Cross,
    Junction,
    JunctionSingle,
    JunctionDouble2,
    JunctionDouble4,
    JunctionLeft2,
    JunctionRight2,
    JunctionPolarized,
    JunctionSwitch,
    JunctionSymmetric2,
    Triple,
    YSwitch,
    Track,
    TrackSignal,
    Stub2,
    Link2,
    Pair2,
    Compound,
    Special,
    Image,
    Symbol,
    TurntableCtrl,
    TurnTable,
    MultiObjectTemplate,
    MultiObject,
    VirtualContact,

    // Street/Road elements
    StreetStraight,
    StreetCurve,
    StreetLeft,
    StreetRight,
    StreetY,
    StreetTriple,
    StreetSwitch,
    StreetJunction,
    StreetJunctionDouble,
    StreetJunctionLeft,
    StreetJunctionRight,
    StreetJunctionSingle,
    StreetJunctionT,
    StreetPair2,
    StreetBridgeRailroad,
    StreetBridgeVertical,
    StreetRailroadCrossing,

    // Connector elements
    ConnectionTrack,
    ConnectionSwitch,
    ConnectionSingle,
    ConnectionDouble,
    ConnectionFeedbackContact,
    ConnectionFeedbackBlock,
    ConnectionFlagman,
    ConnectionGate,
    ConnectionRoute,
    ConnectionCounter,
    ConnectionVirtualContact,

    /// <summary>
    /// Unknown comes last, not 0, so default(TcSwitchboardElementType) is Straight.
    /// </summary>
    Unknown
}
