namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Action of a train command.
/// </summary>
public enum TrainCommandAction
{
    Place = 0,
    Remove = 1,
    Couple = 2,
    Uncouple = 3
}
