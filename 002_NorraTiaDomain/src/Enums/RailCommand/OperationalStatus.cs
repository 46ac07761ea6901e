namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Operational status of an asset.
/// </summary>
public enum OperationalStatus
{
    Decommissioned = 0,
    Idle = 1,
    Isolated = 2
}
