/*
 * Conflict classifications with implicit values from 0, so HeadOn is 0 and member order fixes
 * every stored number.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Conflict type classification
/// </summary>
public enum ConflictType
{
    HeadOn,
    Overtake,
    Crossing,
    YardEntry,
    StationPlatform,
    SingleTrack,
    Deadlock,
    Conflicting,
    SwitchContention,
    SameBlock,
    RearEnd,
    RouteCrossing,
    Proximity
}
