namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Authority a participant holds in an operating session, from watching only up to full control; Signalman and above may throw turnouts.
/// </summary>
public enum AuthorityLevel
{
    Observer = 0,
    Signalman = 1,
    Operator = 2,
    Supervisor = 3,
    Controller = 4
}
