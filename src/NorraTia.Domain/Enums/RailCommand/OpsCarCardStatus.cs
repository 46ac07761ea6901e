namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Status of a car card in an operating session.
/// </summary>
public enum OpsCarCardStatus
{
    AtOrigin = 0,
    InTransit = 1,
    AtDestination = 2
}
