namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Authority a participant holds in an operating session, from watching only up to full control.
/// </summary>
public enum AuthorityLevel
{
    Observer = 0,
    Operator = 1,
    Signalman = 2,
    Supervisor = 3,
    Controller = 4
}
