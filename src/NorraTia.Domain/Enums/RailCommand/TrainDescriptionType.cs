namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of train description.
/// </summary>
public enum TrainDescriptionType
{
    Extended = 0
}
