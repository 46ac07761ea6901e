namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of bridge that carries an event from one subsystem into another.
/// </summary>
public enum BridgeKind
{
    Financial = 0,
    Incident = 1,
    Reputation = 2,
    Equipment = 3,
    IncidentCascade = 4,
    EquipmentLifecycle = 5
}
