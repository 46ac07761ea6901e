namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a platform connection.
/// </summary>
public enum DppConnectionStatus
{
    Connected = 0,
    Active = 1
}
