namespace NorraTia.Application.Interfaces;

/// <summary>
/// Delay causes per FRA reporting codes.
/// </summary>
public enum DelayCause
{
    /// <summary>
    /// Other covers causes outside the listed codes.
    /// </summary>
    MechanicalFailure,
    CrewOutlawed,
    Weather,
    TrackCondition,
    Congestion,
    LateConnection,
    Other,
    Hotbox
}
