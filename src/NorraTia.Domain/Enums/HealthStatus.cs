namespace NorraTia.Domain.Enums;

/// <summary>
/// State of one system of a rolling stock health record; Unknown until assessed.
/// </summary>
public enum HealthStatus
{
    Unknown = 0,
    Operational = 1
}
