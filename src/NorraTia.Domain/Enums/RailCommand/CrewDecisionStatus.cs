namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Crew decision on a train route; Escalated routes leave the "routes right now" count.
/// </summary>
public enum CrewDecisionStatus
{
    None = 0,
    Escalated = 1
}
