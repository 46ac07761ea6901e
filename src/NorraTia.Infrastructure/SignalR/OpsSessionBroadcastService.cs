using Microsoft.AspNetCore.SignalR;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.SignalR;

/// <summary>
/// <see cref="IOpsSessionBroadcastService"/> over the operations hub (<typeparamref name="THub"/>, the
/// one the host maps at <c>/hubs/operations</c>): each event goes to the session's group (named by the
/// session id) under the client method the desktop's operations client listens for, stamped with the
/// UTC time it is sent.
/// </summary>
public sealed class OpsSessionBroadcastService<THub> : IOpsSessionBroadcastService where THub : Hub
{
    private readonly IHubContext<THub> _hubContext;

    public OpsSessionBroadcastService(IHubContext<THub> hubContext) => _hubContext = hubContext;

    public Task BroadcastOpsClockTickAsync(Guid sessionId, DateTime opsClockTime, double speedMultiplier, CancellationToken cancellationToken = default)
        => Session(sessionId).SendAsync("ClockTick", new ClockTickDto
        {
            OpsClockTime = opsClockTime,
            RealTime = DateTime.UtcNow,
            SpeedMultiplier = speedMultiplier
        }, cancellationToken);

    public Task BroadcastEpisodeAdvancedAsync(Guid sessionId, int newEpisodeNumber, CancellationToken cancellationToken = default)
        => Session(sessionId).SendAsync("EpisodeAdvanced", newEpisodeNumber, DateTime.UtcNow, cancellationToken);

    public Task BroadcastHardwareConnectionLostAsync(Guid sessionId, string adapterName, string reason, CancellationToken cancellationToken = default)
        => Session(sessionId).SendAsync("HardwareConnectionLost", adapterName, reason, DateTime.UtcNow, cancellationToken);

    public Task BroadcastHardwareConnectionRestoredAsync(Guid sessionId, string adapterName, CancellationToken cancellationToken = default)
        => Session(sessionId).SendAsync("HardwareConnectionRestored", adapterName, DateTime.UtcNow, cancellationToken);

    public Task BroadcastHardwareAlarmAsync(Guid sessionId, string severity, string code, string message, CancellationToken cancellationToken = default)
        => Session(sessionId).SendAsync("HardwareAlarm", severity, code, message, DateTime.UtcNow, cancellationToken);

    private IClientProxy Session(Guid sessionId) => _hubContext.Clients.Group(sessionId.ToString());
}
