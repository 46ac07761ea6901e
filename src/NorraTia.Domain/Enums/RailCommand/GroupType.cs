namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of group of cars, trains or turnouts.
/// </summary>
public enum GroupType
{
    Train = 0,
    OffLayout = 1,
    Actual = 2,
    ActualWaybill = 3,
    TurnoutGroup = 4
}
