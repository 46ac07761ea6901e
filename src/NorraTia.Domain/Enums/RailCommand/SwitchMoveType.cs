namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of move in a switch list.
/// </summary>
public enum SwitchMoveType
{
    Pickup = 0,
    Lift = 1,
    Pull = 2,
    Spot = 3,
    SetOut = 4,
    RunAround = 5,
    Classify = 6,
    SpotAtIndustry = 7,
    Switch = 8,
    ClearProtection = 9,
    Final = 10,
    IndustryMove = 11,
    Setout = SetOut,
    PickUp = Pickup,
    PullEmpty = 14,
    SpotIndustry = 15
}
