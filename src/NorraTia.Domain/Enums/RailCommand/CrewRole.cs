namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Role a crew member fills on a train or job.
/// </summary>
public enum CrewRole
{
    Engineer = 0
}
