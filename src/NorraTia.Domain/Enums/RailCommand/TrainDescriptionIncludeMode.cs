namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How the entries of a train description are matched.
/// </summary>
public enum TrainDescriptionIncludeMode
{
    MatchAll = 0
}
