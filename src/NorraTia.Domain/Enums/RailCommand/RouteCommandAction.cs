namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Action of a route command.
/// </summary>
public enum RouteCommandAction
{
    Set = 0,
    Release = 1
}
