namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Operational status of an asset.
/// </summary>
public enum OperationalStatus
{
    Idle = 0,
    Isolated = 1,
    Decommissioned = 2
}
