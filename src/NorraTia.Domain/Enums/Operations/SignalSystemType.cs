namespace NorraTia.Domain.Enums.Operations;

/// <summary>
/// Signal system of a subdivision.
/// </summary>
public enum SignalSystemType
{
    DarkTerritory = 0,
    ABS = 1
}
