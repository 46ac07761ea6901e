namespace NorraTia.Domain.Enums.Operations;

/// <summary>
/// Timetable direction of a subdivision.
/// </summary>
public enum TimetableDirection
{
    EastWest = 0,
    BiDirectional = 1
}
