namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lock status of a set route.
/// </summary>
public enum RouteLockStatus
{
    Active = 0,
    Released = 1,
    Cancelled = 2
}
