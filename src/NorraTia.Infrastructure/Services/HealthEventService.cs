/*
 * Keeps health events in a process-local queue capped at 1000 entries, seeded with a startup event
 * at construction. Both record overloads funnel into the one that enqueues, trims the oldest
 * entries and logs. Readers sort a snapshot newest first, and ClearOldEventsAsync rebuilds the
 * queue from events inside a day cutoff.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using System.Collections.Concurrent;
using System.Linq;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Health event tracking service.
/// Provides bounded in-memory storage for health events.
/// </summary>
public class HealthEventService : IHealthEventService
{
    private readonly ILogger<HealthEventService> _logger;
    /// <summary>
    /// Insertion order is oldest at the head, so dequeuing removes the oldest events; reads
    /// enumerate a moment-in-time snapshot of this queue.
    /// </summary>
    private readonly ConcurrentQueue<HealthEvent> _events = new();
    private const int MaxEvents = 1000;

    /// <summary>
    /// The startup event counts toward MaxEvents and can later be trimmed or cleared like any
    /// other.
    /// </summary>
    public HealthEventService(ILogger<HealthEventService> logger)
    {
        _logger = logger;

        // Add startup event
        _events.Enqueue(new HealthEvent
        {
            Message = "Application started",
            Severity = HealthEventSeverity.Info,
            Category = "System",
            Source = "Startup"
        });
    }

    public Task RecordEventAsync(HealthEvent healthEvent)
    {
        // Trimming runs after the enqueue, so with 1000 stored the 1001st record evicts the
        // current head, the oldest entry.
        _events.Enqueue(healthEvent);

        // Trim old events if queue is too large
        while (_events.Count > MaxEvents && _events.TryDequeue(out _)) ;

        _logger.LogInformation("Health event recorded: [{Severity}] {Category} - {Message}",
            healthEvent.Severity, healthEvent.Category, healthEvent.Message);

        return Task.CompletedTask;
    }

    public Task RecordEventAsync(string message, HealthEventSeverity severity, string? category = null, string? details = null)
    {
        // A null category falls back to "System"; Source is left unset here.
        var healthEvent = new HealthEvent
        {
            Message = message,
            Severity = severity,
            Category = category ?? "System",
            Details = details
        };

        return RecordEventAsync(healthEvent);
    }

    public Task<IReadOnlyList<HealthEvent>> GetRecentEventsAsync(int count = 10)
    {
        // Order comes from OccurredAt rather than queue position; a count of zero or less yields
        // an empty list.
        var events = _events.OrderByDescending(e => e.OccurredAt).Take(count).ToList();
        return Task.FromResult<IReadOnlyList<HealthEvent>>(events);
    }

    public Task<IReadOnlyList<HealthEvent>> GetEventsByCategoryAsync(string category, int count = 10)
    {
        // Category matching ignores case, so "system" matches "System".
        var events = _events
            .Where(e => e.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.OccurredAt)
            .Take(count)
            .ToList();

        return Task.FromResult<IReadOnlyList<HealthEvent>>(events);
    }

    public Task ClearOldEventsAsync(int olderThanDays = 7)
    {
        var cutoff = DateTime.UtcNow.AddDays(-olderThanDays);
        // With olderThanDays 7, events at or after seven days before the current UTC time are
        // kept.
        var recentEvents = _events.Where(e => e.OccurredAt >= cutoff).OrderByDescending(e => e.OccurredAt).ToList();

        // Clear and re-add recent events
        while (_events.TryDequeue(out _)) ;
        // Re-enqueues oldest first so the head stays the oldest event, which the trim in
        // RecordEventAsync depends on.
        foreach (var evt in recentEvents.OrderBy(e => e.OccurredAt))
        {
            _events.Enqueue(evt);
        }

        _logger.LogInformation("Cleared health events older than {Days} days", olderThanDays);
        return Task.CompletedTask;
    }
}
