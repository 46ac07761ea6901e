/*
 * Declares push notifications for panel and layout state changes: turnouts, sensors, block
 * occupancy, signal aspects, routes, panel items and connections. States, aspects and connection
 * types are passed as plain strings, so these signatures fix no set of allowed values. Every
 * method returns a Task with an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface IPanelHubNotifier
{
    Task NotifyTurnoutStateChangedAsync(
        Guid layoutId,
        Guid turnoutId,
        string newState,
        bool confirmed,
        CancellationToken ct = default);

    Task NotifySensorStateChangedAsync(
        Guid layoutId,
        Guid sensorId,
        string newState,
        CancellationToken ct = default);

    Task NotifyBlockOccupancyChangedAsync(
        Guid layoutId,
        Guid blockId,
        bool isOccupied,
        string trainName,
        decimal progress,
        CancellationToken ct = default);

    Task NotifySignalAspectChangedAsync(
        Guid layoutId,
        Guid signalId,
        string newAspect,
        CancellationToken ct = default);

    Task NotifyRouteStateChangedAsync(
        Guid layoutId,
        Guid routeId,
        bool isActive,
        CancellationToken ct = default);

    /// <summary>
    /// Unlike the other methods, this one is keyed by panelId rather than layoutId. It carries a
    /// single property name and that property's new value as text.
    /// </summary>
    Task NotifyPanelItemUpdatedAsync(
        Guid panelId,
        Guid itemId,
        string propertyName,
        string newValue,
        CancellationToken ct = default);

    Task NotifyConnectionStateChangedAsync(
        Guid layoutId,
        string connectionType,
        string newState,
        CancellationToken ct = default);
}
