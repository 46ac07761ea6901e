/*
 * Locks and unlocks routes within a session, sets approach locking for a route, and reports an
 * interlocking's status. Failures come back as Result values instead of exceptions.
 */
using NorraTia.Application.Common;

namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Interlocking lifecycle: lock route, unlock, approach lock.
/// </summary>
public interface IInterlockingController
{
    Task<Result<RouteLockResult>> LockRouteAsync(
        Guid sessionId,
        Guid routeId,
        Guid? userId = null,
        Guid? trainId = null,
        CancellationToken cancellationToken = default);

    Task<Result> UnlockRouteAsync(
        Guid sessionId,
        Guid routeId,
        bool forceUnlock = false,
        CancellationToken cancellationToken = default);

    Task<Result> SetApproachLockAsync(
        Guid sessionId,
        Guid routeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up status by interlocking id, not by session and route like the other calls.
    /// </summary>
    Task<Result<InterlockingStatusResult>> GetStatusAsync(
        Guid interlockingId,
        CancellationToken cancellationToken = default);
}
