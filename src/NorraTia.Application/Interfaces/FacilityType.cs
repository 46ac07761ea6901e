namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of operations facilities in a model railroad (15 types).
/// Extended from the original 8 (yard, interchange, staging, spur, hidden, siding, runaround, gradient).
/// </summary>
public enum FacilityType
{ 
    /// <summary> Hidden yard</summary>
    HiddenYard = 1,
    /// <summary> Junction, terminal track pair</summary>
    SingleTrack = 2,
    /// <summary> One-way track pair</summary>
    OneWayTrack = 3,
    /// <summary> Passenger station with platforms</summary>
    Station = 4,
    /// <summary> Single-track addition to a single-track line with sufficient clearance to allow the passage of a train to clear the main track or other siding</summary>
    Siding = 5,
    /// <summary> Cars stored off mainline (shuntable)</summary>
    ShuntingArea = 6,
    /// <summary> Train reversal location, closed loop of track with power control</summary>
    RunRoundLoop = 7,
    /// <summary> Mountain terrain, steep grade</summary>
    Gradient = 8,
    /// <summary> Classification yard with humps</summary>
    HumpYard = 9,
    /// <summary> Waterfront/port transfer point</summary>
    TransferPoint = 10,
    /// <summary> Tunnel for elevation changes</summary>
    Tunnel = 11,
    /// <summary> Slow-order zone at facility entry</summary>
    SpeedRestriction = 12,
    /// <summary> Branch line exit to another facility</summary>
    BranchLine = 13,
    /// <summary> Final departure/exit point</summary>
    ExitPoint = 14,
    /// <summary> Fiddle yard for train flow control</summary>
    FlowControl = 15,
    SignalZone = 16,
}
