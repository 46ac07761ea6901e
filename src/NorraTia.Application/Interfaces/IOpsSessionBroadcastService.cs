/*
 * Declares the live notifications for one ops session, each keyed by sessionId: clock ticks,
 * episode changes, and hardware adapter loss, restore and alarm events. Every method returns a
 * Task and takes an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface IOpsSessionBroadcastService
{
    /// <summary>
    /// The speed multiplier is sent with every tick together with the ops clock time.
    /// </summary>
    Task BroadcastOpsClockTickAsync(Guid sessionId, DateTime opsClockTime, double speedMultiplier, CancellationToken cancellationToken = default);
    Task BroadcastEpisodeAdvancedAsync(Guid sessionId, int newEpisodeNumber, CancellationToken cancellationToken = default);
    Task BroadcastHardwareConnectionLostAsync(Guid sessionId, string adapterName, string reason, CancellationToken cancellationToken = default);
    Task BroadcastHardwareConnectionRestoredAsync(Guid sessionId, string adapterName, CancellationToken cancellationToken = default);
    Task BroadcastHardwareAlarmAsync(Guid sessionId, string severity, string code, string message, CancellationToken cancellationToken = default);
}
