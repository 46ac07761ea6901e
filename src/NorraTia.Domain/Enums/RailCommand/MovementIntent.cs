namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Why a car or consist was moved, recorded with each movement.
/// </summary>
public enum MovementIntent
{
    Terminate = 0,
    Park = 1,
    Deliver = 2,
    Ship = 3,
    Interchange = 4,
    Reposition = 5,
    LiftToDestination = 6,
    FirstPlacement = 7,
    SetDown = 8,
    BlockShuffle = 9,
    LoadParent = 10,
    SetOut = 11,
    PickUp = 12,
    Switching = 13,
    TieOn = 14,
    ScanMountWithGroupChange = 15,
    ScanMount = 16,
    SideScanGroupChange = 17,
    DockIn = 18,
    Pullback = 19
}
