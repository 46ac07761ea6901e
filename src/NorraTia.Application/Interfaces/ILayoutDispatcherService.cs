namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for broadcasting layout simulation events to connected SignalR clients.
/// Call these methods when simulation state changes to push live updates to designers.
/// </summary>
public interface ILayoutDispatcherService
{
    // ============ Block Events ============

    /// <summary>
    /// Broadcasts block occupancy change to connected clients.
    /// </summary>
    Task BroadcastBlockOccupancyChangedAsync(
        Guid layoutId,
        Guid blockId,
        bool isOccupied,
        string? trainName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Broadcasts block reservation change to connected clients.
    /// </summary>
    Task BroadcastBlockReservationChangedAsync(
        Guid layoutId,
        Guid blockId,
        bool isReserved,
        Guid? routeId = null,
        Guid? trainId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Broadcasts block power change to connected clients.
    /// </summary>
    Task BroadcastBlockPowerChangedAsync(
        Guid layoutId,
        Guid blockId,
        bool isPowered,
        CancellationToken cancellationToken = default);

    // ============ Turnout Events ============

    /// <summary>
    /// Broadcasts turnout position change to connected clients.
    /// </summary>
    Task BroadcastTurnoutPositionChangedAsync(
        Guid layoutId,
        Guid turnoutId,
        string position,
        bool confirmed = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Broadcasts turnout lock status change to connected clients.
    /// </summary>
    Task BroadcastTurnoutLockChangedAsync(
        Guid layoutId,
        Guid turnoutId,
        bool isLocked,
        Guid? routeId = null,
        CancellationToken cancellationToken = default);

    // ============ Signal Events ============

    /// <summary>
    /// Broadcasts signal aspect change to connected clients.
    /// </summary>
    Task BroadcastSignalAspectChangedAsync(
        Guid layoutId,
        Guid signalId,
        string aspect,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Broadcasts signal hold status change to connected clients.
    /// </summary>
    Task BroadcastSignalHeldChangedAsync(
        Guid layoutId,
        Guid signalId,
        bool isHeld,
        string? heldBy = null,
        CancellationToken cancellationToken = default);

    // ============ Route Events ============

    /// <summary>
    /// Broadcasts route activation to connected clients.
    /// </summary>
    Task BroadcastRouteActivatedAsync(
        Guid layoutId,
        Guid routeId,
        Guid? trainId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Broadcasts route clearance to connected clients.
    /// </summary>
    Task BroadcastRouteClearedAsync(
        Guid layoutId,
        Guid routeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Broadcasts route lock status change to connected clients.
    /// </summary>
    Task BroadcastRouteLockedAsync(
        Guid layoutId,
        Guid routeId,
        bool isLocked,
        CancellationToken cancellationToken = default);

    // ============ Sensor Events ============

    /// <summary>
    /// Broadcasts sensor state change to connected clients.
    /// </summary>
    Task BroadcastSensorStateChangedAsync(
        Guid layoutId,
        Guid sensorId,
        string state,
        CancellationToken cancellationToken = default);
}
