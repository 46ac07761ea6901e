using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Append-only ledger of committed simulation facts. The only channel through
/// which simulation state is written (Constitution Principle IV).
/// There is deliberately no Update, Delete, DeleteAll, TruncateBefore,
/// Prune or Compact member on this interface - omission is what the no-bypass
/// control keys on. Reversal is achieved by appending one
/// <c>CorrectionEvent</c> per committed fact, never by rewriting history.
///
/// Invariants enforced by the implementation rather than by callers:
///   - Batches are atomic. Either every supplied event is durably
///     persisted in sequence order, or none is.
///   - Appends are background-only. Implementations must never perform I/O on
///     a caller's rendering dispatcher.
/// </summary>
public interface IEventStore
{
    /// <summary>
    /// Append a batch of events atomically (all-or-nothing).
    /// A failed batch must leave the store bitwise-unchanged and must raise
    /// <c>SaveFailureEvent</c> for observability.
    /// </summary>
    Task AppendAsync(IReadOnlyList<OperationsEvent> events, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every event for a session with <c>SimulationSequenceNumber</c> strictly
    /// greater than <paramref name="afterSequenceNumber"/>, in ascending order.
    /// The caller's in-memory replay cursor supplies the last sequence it
    /// replayed.
    /// </summary>
    Task<IReadOnlyList<OperationsEvent>> GetEventsAfterAsync(
        Guid sessionId,
        long afterSequenceNumber,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every event for a session, ascending by sequence. Used by deterministic
    /// replay - the same ledger must reproduce the same
    /// state on every machine.
    /// </summary>
    Task<IReadOnlyList<OperationsEvent>> GetEventsForSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);
}
