using Microsoft.AspNetCore.SignalR;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.SignalR;

/// <summary>
/// <see cref="IPanelHubNotifier"/> over the SignalR hub panel clients join (<typeparamref name="THub"/>,
/// the one the host maps): each change goes to the group named by its layout id (a panel item's, by
/// its panel id) as one client method per kind of change, without the group's own id.
/// </summary>
public sealed class PanelHubNotifier<THub> : IPanelHubNotifier where THub : Hub
{
    private readonly IHubContext<THub> _hubContext;

    public PanelHubNotifier(IHubContext<THub> hubContext) => _hubContext = hubContext;

    public Task NotifyTurnoutStateChangedAsync(Guid layoutId, Guid turnoutId, string newState, bool confirmed, CancellationToken ct = default)
        => Group(layoutId).SendAsync("TurnoutStateChanged", turnoutId, newState, confirmed, ct);

    public Task NotifySensorStateChangedAsync(Guid layoutId, Guid sensorId, string newState, CancellationToken ct = default)
        => Group(layoutId).SendAsync("SensorStateChanged", sensorId, newState, ct);

    public Task NotifyBlockOccupancyChangedAsync(Guid layoutId, Guid blockId, bool isOccupied, string trainName, decimal progress, CancellationToken ct = default)
        => Group(layoutId).SendAsync("BlockOccupancyChanged", blockId, isOccupied, trainName, progress, ct);

    public Task NotifySignalAspectChangedAsync(Guid layoutId, Guid signalId, string newAspect, CancellationToken ct = default)
        => Group(layoutId).SendAsync("SignalAspectChanged", signalId, newAspect, ct);

    public Task NotifyRouteStateChangedAsync(Guid layoutId, Guid routeId, bool isActive, CancellationToken ct = default)
        => Group(layoutId).SendAsync("RouteStateChanged", routeId, isActive, ct);

    public Task NotifyPanelItemUpdatedAsync(Guid panelId, Guid itemId, string propertyName, string newValue, CancellationToken ct = default)
        => Group(panelId).SendAsync("PanelItemUpdated", itemId, propertyName, newValue, ct);

    public Task NotifyConnectionStateChangedAsync(Guid layoutId, string connectionType, string newState, CancellationToken ct = default)
        => Group(layoutId).SendAsync("ConnectionStateChanged", connectionType, newState, ct);

    private IClientProxy Group(Guid id) => _hubContext.Clients.Group(id.ToString());
}
