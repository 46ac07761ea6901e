namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a trainmaster incident.
/// </summary>
public enum TrainmasterIncidentStatus
{
    Escalated = 0,
    Open = 1,
    Acknowledged = 2,
    InResponse = 3,
    Resolved = 4,
    InProgress = InResponse,
    Closed = 6
}
