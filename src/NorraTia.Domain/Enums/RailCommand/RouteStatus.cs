namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Crew assignment state of a train route.
/// </summary>
public enum RouteStatus
{
    Unassigned = 0,
    Assigned = 1
}
