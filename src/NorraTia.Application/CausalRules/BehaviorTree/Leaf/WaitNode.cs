namespace NorraTia.Application.CausalRules.BehaviorTree.Leaf;

/// <summary>
/// Wait node — leaf that returns Running until the simulated clock advances by the configured
/// simMinutes, then returns Success. Decorators that wrap a Wait typically enable multi-tick
/// scheduled patterns (e.g. "every 45 simulated minutes, fire this rule").
/// </summary>
public sealed class WaitNode : LeafNode
{
    private readonly int _simMinutes;
    private DateTime? _readyAt;

    public WaitNode(int simMinutes)
    {
        // Zero is allowed. The first tick then sets the deadline to the current time and succeeds
        // at once.
        if (simMinutes < 0) throw new ArgumentException("simMinutes must be >= 0", nameof(simMinutes));
        _simMinutes = simMinutes;
    }

    public override string Kind => "Wait";
    public int SimMinutes => _simMinutes;

    public override Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // The deadline is fixed on the first tick of a cycle. With 45 minutes and a first tick at
        // 10:00, the node reports Running until 10:45.
        _readyAt ??= ctx.SimTimeUtc.AddMinutes(_simMinutes);
        if (ctx.SimTimeUtc < _readyAt.Value)
        {
            ctx.RecordTick(Kind, BehaviorTreeTickResult.Running, null);
            return Task.FromResult(BehaviorTreeTickResult.Running);
        }
        ctx.RecordTick(Kind, BehaviorTreeTickResult.Success, null);
        // Clearing the deadline means the next tick starts a fresh wait from that tick's time.
        _readyAt = null;            // reset for next firing
        return Task.FromResult(BehaviorTreeTickResult.Success);
    }

    public override void Reset() => _readyAt = null;
}
