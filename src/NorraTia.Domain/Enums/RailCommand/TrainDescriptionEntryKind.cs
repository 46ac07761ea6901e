namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of entry in a train description.
/// </summary>
public enum TrainDescriptionEntryKind
{
    RollingStock = 0,
    Group = 1,
    TractionType = 2
}
