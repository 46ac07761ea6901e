/*
 * Records usage asynchronously. A general TrackAsync takes a UsageEvent, and typed helpers cover
 * commands, queries, page views, interactions, external service calls, business events and
 * exceptions. Each helper takes an optional cancellation token.
 */
using NorraTia.Application.Models;

namespace NorraTia.Application.Interfaces;

public interface IUsageTracker
{
    Task TrackAsync(UsageEvent evt, CancellationToken cancellationToken = default);
    /// <summary>
    /// This is generic over the command type, and takes an optional error message and operation
    /// code alongside the duration and success flag.
    /// </summary>
    Task TrackCommandAsync<TCommand>(TCommand command, TimeSpan duration, bool success, string? errorMessage = null, string? operationCode = null, CancellationToken cancellationToken = default);
    Task TrackQueryAsync<TQuery>(TQuery query, TimeSpan duration, int resultCount, CancellationToken cancellationToken = default);
    Task TrackPageViewAsync(string pageName, string? referrer = null, Dictionary<string, object>? metadata = null, CancellationToken cancellationToken = default);
    Task TrackInteractionAsync(string interactionType, string elementName, Dictionary<string, object>? metadata = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// tokenCount and costUsd are both optional, so calls without token or cost data pass nulls.
    /// </summary>
    Task TrackExternalCallAsync(string serviceName, string operationName, TimeSpan duration, bool success, int? tokenCount = null, decimal? costUsd = null, CancellationToken cancellationToken = default);
    Task TrackBusinessEventAsync(string eventName, Dictionary<string, object>? metadata = null, CancellationToken cancellationToken = default);
    Task TrackErrorAsync(Exception exception, string? context = null, CancellationToken cancellationToken = default);
}
