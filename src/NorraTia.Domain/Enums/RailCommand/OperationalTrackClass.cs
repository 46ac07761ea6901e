namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Operational class of a track or block, as used for car routing and the track editor.
/// </summary>
public enum OperationalTrackClass
{
    Main = 0,
    Branch = 1,
    Siding = 2,
    Yard = 3,
    Industry = 4,
    Lead = 5,
    Staging = 6,
    Interchange = 7,
    Runaround = 8,
    Maintenance = 9,
    ClassificationYard = 10
}
