namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>
/// Severity of a track-graph validation finding.
/// </summary>
public enum GraphValidationSeverity
{
    Warning = 0,
    Error = 1
}
