namespace NorraTia.Application.Interfaces;

/// <summary>
/// Interface for broadcasting layout simulation events to connected clients.
/// Defines the methods that can be called on the client side.
/// </summary>
public interface ILayoutHubClient
{
    // ============ Block Events ============

    /// <summary>
    /// Notifies clients that a block's occupancy state changed.
    /// </summary>
    Task BlockOccupancyChanged(Guid blockId, bool isOccupied, string? trainName);

    /// <summary>
    /// Notifies clients that a block's reservation state changed.
    /// </summary>
    Task BlockReservationChanged(Guid blockId, bool isReserved, Guid? routeId, Guid? trainId);

    /// <summary>
    /// Notifies clients that a block's power state changed.
    /// </summary>
    Task BlockPowerChanged(Guid blockId, bool isPowered);

    // ============ Turnout Events ============

    /// <summary>
    /// Notifies clients that a turnout's position changed.
    /// </summary>
    Task TurnoutPositionChanged(Guid turnoutId, string position, bool confirmed);

    /// <summary>
    /// Notifies clients that a turnout's lock state changed.
    /// </summary>
    Task TurnoutLockChanged(Guid turnoutId, bool isLocked, Guid? routeId);

    // ============ Signal Events ============

    /// <summary>
    /// Notifies clients that a signal's aspect changed.
    /// </summary>
    Task SignalAspectChanged(Guid signalId, string aspect);

    /// <summary>
    /// Notifies clients that a signal's hold state changed.
    /// </summary>
    Task SignalHeldChanged(Guid signalId, bool isHeld, string? heldBy);

    /// <summary>
    /// Bulk status update for multiple signals (more efficient).
    /// </summary>
    Task BulkSignalAspectUpdate(object[] updates);

    // ============ Route Events ============

    /// <summary>
    /// Notifies clients that a route was activated.
    /// </summary>
    Task RouteActivated(Guid routeId, Guid? trainId);

    /// <summary>
    /// Notifies clients that a route was cleared.
    /// </summary>
    Task RouteCleared(Guid routeId);

    /// <summary>
    /// Notifies clients that a route's lock state changed.
    /// </summary>
    Task RouteLocked(Guid routeId, bool isLocked);

    // ============ Sensor Events ============

    /// <summary>
    /// Notifies clients that a sensor state changed.
    /// </summary>
    Task SensorStateChanged(Guid sensorId, string state);

    // ============ Element Events ============

    /// <summary>
    /// Notifies clients that an element was moved on the canvas.
    /// </summary>
    Task ElementMoved(string elementType, Guid elementId, decimal x, decimal y, decimal rotation);

    /// <summary>
    /// Notifies clients that a new element was added to the layout.
    /// </summary>
    Task ElementAdded(string elementType, Guid elementId, string elementJson);

    /// <summary>
    /// Notifies clients that an element was deleted from the layout.
    /// </summary>
    Task ElementDeleted(string elementType, Guid elementId);

    // ============ Simulation Control Events ============

    /// <summary>
    /// Notifies clients that a DCC throttle command was sent.
    /// </summary>
    Task ThrottleCommandSent(int dccAddress, int speed128, bool forward);

    /// <summary>
    /// Notifies clients that a DCC function command was sent.
    /// </summary>
    Task FunctionCommandSent(int dccAddress, int function, bool on);

    /// <summary>
    /// Notifies clients that an emergency stop command was sent.
    /// </summary>
    Task EmergencyStopCommandSent(int dccAddress);
}
