namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Severity of a train description reference finding.
/// </summary>
public enum TrainDescriptionRefSeverity
{
    Warning = 0,
    Error = 1
}
