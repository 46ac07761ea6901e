namespace NorraTia.Domain.Enums;

/// <summary>
/// Traffic level of a route or corridor.
/// </summary>
public enum TrafficLevel
{
    Local = 0,
    National = 1,
    International = 2,
    Low = 3,
    Normal = 4,
    Medium = 5,
    Moderate = 6,
    High = 7,
    Heavy = 8
}
