namespace NorraTia.Application.CausalRules.Emission;

using Microsoft.Extensions.Logging;

using NorraTia.Application.CausalRules.BehaviorTree;

/// <summary>
/// Minimal <see cref="IBehaviorTreeEventPublisher"/> that logs rather than
/// dispatching into the global ActiveEventConditions queue (ADR-0144).
/// Deliberate: the engineering emitters must NOT couple to the crystal — they
/// route straight through the causal rule dispatcher, not the event-RECIPE
/// evaluator.
/// </summary>
public sealed class LoggingBehaviorTreeEventPublisher : IBehaviorTreeEventPublisher
{
    private readonly ILogger<LoggingBehaviorTreeEventPublisher> _logger;

    public LoggingBehaviorTreeEventPublisher(ILogger<LoggingBehaviorTreeEventPublisher> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// This only logs the event type and drops the payload. Events a tree emits through this
    /// publisher reach no queue.
    /// </summary>
    public Task PublishAsync(string eventType, object payload, CancellationToken ct = default)
    {
        _logger.LogDebug("CausalRule behavior-tree emitted event {EventType}", eventType);
        return Task.CompletedTask;
    }
}
