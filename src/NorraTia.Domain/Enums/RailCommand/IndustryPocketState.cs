namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// State of a car in an industry pocket.
/// </summary>
public enum IndustryPocketState
{
    PickUp = 0,
    HoldIndustry = 1,
    SetOut = 2,
    OffSpot = 3
}
