namespace NorraTia.Application.CausalRules.BehaviorTree.Leaf;

/// <summary>
/// Publishes an event onto the context's event publisher.
/// Always returns Success — the act of publishing is the side-effect.
/// </summary>
public sealed class TriggerNode : LeafNode
{
    private readonly string _eventType;
    private readonly object? _payload;

    /// <summary>
    /// The payload may be null and is passed through to the publisher unchanged.
    /// </summary>
    public TriggerNode(string eventType, object? payload)
    {
        if (string.IsNullOrWhiteSpace(eventType)) throw new ArgumentException("eventType is required", nameof(eventType));
        _eventType = eventType;
        _payload = payload;
    }

    public override string Kind => "Trigger";
    public string EventType => _eventType;
    public object? Payload => _payload;

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // The tick is recorded only after publishing completes. If the publish throws or is
        // cancelled, nothing is recorded and the exception propagates.
        await ctx.EventPublisher.PublishAsync(_eventType, _payload, ct);
        ctx.RecordTick(Kind, BehaviorTreeTickResult.Success, _eventType);
        return BehaviorTreeTickResult.Success;
    }
}
