namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Outcome of matching a train across a handoff.
/// </summary>
public enum TrainHandoffStatus
{
    Unknown = 0,
    Handoff = 1,
    MostProbable = 2,
    Ambiguous = 3,
    Unresolved = 4
}
