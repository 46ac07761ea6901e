namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Throttle mode of an operating session.
/// </summary>
public enum ThrottleMode
{

}
