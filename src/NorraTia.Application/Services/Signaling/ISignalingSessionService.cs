/*
 * Keeps signaling state for a running session. InitializeAsync takes a session, a layout and a
 * signaling system code. Block occupancy changes, turnout moves and signal holds then each return
 * the aspect updates they cause, and GetCurrentStateAsync reads the session state back, all
 * wrapped in Result.
 */
using NorraTia.Application.Common;

namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Runtime actor for signaling sessions.
/// Receives events (block occupancy, signal changes) and recalculates aspects.
/// </summary>
public interface ISignalingSessionService
{
    Task<Result<SignalingSessionState>> InitializeAsync(
        Guid sessionId,
        Guid layoutId,
        string signalingSystemCode,
        CancellationToken cancellationToken = default);

    Task<Result<List<SignalAspectUpdate>>> OnBlockOccupancyChangedAsync(
        Guid sessionId,
        Guid layoutId,
        Guid blockId,
        bool isOccupied,
        CancellationToken cancellationToken = default);

    Task<Result<List<SignalAspectUpdate>>> OnTurnoutPositionChangedAsync(
        Guid sessionId,
        Guid layoutId,
        Guid turnoutId,
        string position,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one update, unlike the block and turnout handlers, which return a list; userId is
    /// optional.
    /// </summary>
    Task<Result<SignalAspectUpdate>> HoldSignalAsync(
        Guid sessionId,
        Guid layoutId,
        Guid signalId,
        bool hold,
        Guid? userId = null,
        CancellationToken cancellationToken = default);

    Task<Result<SignalingSessionState>> GetCurrentStateAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);
}
