namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of device in a power district.
/// </summary>
public enum PowerDistrictDeviceType
{
    CircuitBreaker = 0,
    AutoReverser = 1,
    PowerSupply = 2,
    AvlbLoop = 3
}
