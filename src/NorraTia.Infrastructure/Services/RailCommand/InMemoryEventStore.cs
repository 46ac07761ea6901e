/*
 * Keeps operations events in memory, grouped by session id. Each session has a queue capped at
 * MaxEventsPerSession, and its own running sequence counter that keeps counting after old entries
 * are dropped. One lock covers all sessions, so appends and reads never see a queue halfway
 * through a change.
 */
using System.Collections.Concurrent;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Thread-safe in-memory event log (per-session queues).
/// </summary>
public sealed class InMemoryEventStore : IEventStore
{
    /// <summary>
    /// When a session's queue grows past this cap, its oldest events are discarded. After 50,001
    /// appends, the queue holds sequences 2 to 50001.
    /// </summary>
    public const int MaxEventsPerSession = 50000;
    private readonly ConcurrentDictionary<Guid, SessionLog> _bySession = new();
    private readonly object _appendLock = new();

    public Task AppendAsync(IReadOnlyList<OperationsEvent> events, CancellationToken cancellationToken = default)
    {
        if (events.Count == 0) return Task.CompletedTask;
        // The whole batch is filed under the first event's session, and a null session id maps to
        // Guid.Empty.
        var sessionId = events[0].SessionId ?? Guid.Empty;
        lock (_appendLock)
        {
            var log = _bySession.GetOrAdd(sessionId, _ => new SessionLog());
            for (var i = 0; i < events.Count; i++)
            {
                // Sequences start at 1 for each session and continue across batches. Every event
                // is stamped before it is queued.
                var seq = log.LastSequence + 1;
                events[i].SetSequenceNumber(seq);
                log.LastSequence = seq;
                log.Ring.Enqueue(events[i]);
                while (log.Ring.Count > MaxEventsPerSession)
                    log.Ring.Dequeue();
            }
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<OperationsEvent>> GetEventsAfterAsync(Guid sessionId, long afterSequenceNumber, CancellationToken cancellationToken = default)
    {
        lock (_appendLock)
        {
            if (!_bySession.TryGetValue(sessionId, out var log))
                return Task.FromResult<IReadOnlyList<OperationsEvent>>(new List<OperationsEvent>());

        // Events that were already trimmed cannot be returned. A caller whose position is older
        // than the queue's first sequence receives only the retained tail.
        var list = log.Ring.Where(e => e.SequenceNumber > afterSequenceNumber).OrderBy(e => e.SequenceNumber).ToList();
            return Task.FromResult<IReadOnlyList<OperationsEvent>>(list);
        }
    }

    public Task<IReadOnlyList<OperationsEvent>> GetEventsForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        lock (_appendLock)
        {
            if (!_bySession.TryGetValue(sessionId, out var log))
                return Task.FromResult<IReadOnlyList<OperationsEvent>>(new List<OperationsEvent>());
            return Task.FromResult<IReadOnlyList<OperationsEvent>>(log.Ring.OrderBy(e => e.SequenceNumber).ToList());
        }
    }

    private sealed class SessionLog
    {
        public long LastSequence;
        public readonly Queue<OperationsEvent> Ring = new();
    }
}
