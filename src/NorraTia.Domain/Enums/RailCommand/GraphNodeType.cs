namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Type of a node in the layout track graph. A turnout is one type under three names: the importers
/// write TURNOUT, the track editor Turnout, and the CTC panel generator and route finder read its text
/// as "Junction", which is the name it prints. A signal is one type under two names: the graph derivation,
/// interlocking routes and mast logic write SignalMast, and the CTC panel generator and readiness checker
/// read its text as "Signal", which is the name it prints.
/// </summary>
public enum GraphNodeType
{
    Unknown = 0,
    DockStation = 1,
    Switch90 = 2,
    SwitchLeft = 3,
    SwitchRight = 4,
    DoubleSlip = 5,
    CrossingSignal = 6,
    WyeCrossover = 7,
    FullAutoTurnout = 8,
    FullAutoMachine = 9,
    Turntable = 10,
    TURNOUT = 11,
    Turnout = TURNOUT,
    Junction = TURNOUT,
    NODE = 12,
    SWITCH = 13,
    END_NODE = 14,
    TRIANGLE = 15,
    CIRCLE = 16,
    WYE = 17,
    LEVEL_XING = 18,
    CROSSING = 19,
    DIAMOND = 20,
    BUMPER_STOP = 21,
    POINT = 22,
    ANCHOR = 23,
    TURNTABLE = 24,
    SectionBoundary = 25,
    JunctionLeft = 26,
    JunctionRight = 27,
    Station = 28,
    Yard = 29,
    Terminal = 30,
    TrackEnd = 31,
    Crossing = 32,
    Bumper = 35,
    Connector = 36,
    Block = 37,
    SignalMast = 38,
    Signal = SignalMast,
    StagingExit = 39,
    NetworkGateway = 40,
    Sensor = 42,
    Exit = 43,
    GradeCrossing = 44
}
