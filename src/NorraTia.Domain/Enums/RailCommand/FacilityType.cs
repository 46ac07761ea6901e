namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Type of an operations facility on a layout.
/// </summary>
public enum FacilityType
{
    Block = 0,
    Yard = 1,
    Staging = 2
}
