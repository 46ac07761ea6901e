namespace NorraTia.Application.CausalRules.BehaviorTree.Decorator;

/// <summary>
/// Delay decorator — pauses the child tick until the simulated clock has advanced by
/// <see cref="SimMinutes"/> since the first tick. Returns Running until then; switches to
/// the child's result when ready.
/// </summary>
public sealed class DelayDecorator : DecoratorNode
{
    private readonly int _simMinutes;
    private DateTime? _readyAt;

    public DelayDecorator(IBehaviorTreeNode child, int simMinutes) : base(child)
    {
        if (simMinutes < 0) throw new ArgumentException("simMinutes must be >= 0", nameof(simMinutes));
        _simMinutes = simMinutes;
    }

    public override string Kind => "Delay";
    public int SimMinutes => _simMinutes;

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // The deadline is set on the first tick only. Later ticks inside the window return Running
        // without ticking the child.
        _readyAt ??= ctx.SimTimeUtc.AddMinutes(_simMinutes);
        if (ctx.SimTimeUtc < _readyAt.Value)
        {
            ctx.RecordTick(Kind, BehaviorTreeTickResult.Running, $"waitUntil={_readyAt.Value:O}");
            return BehaviorTreeTickResult.Running;
        }

        // Once the window has passed, the child is ticked every time until it settles. A Running
        // child keeps the deadline, so it is not delayed again.
        var result = await Child.TickAsync(ctx, ct);
        if (result != BehaviorTreeTickResult.Running)
            _readyAt = null;    // reset for next firing
        return result;
    }

    public override void Reset()
    {
        _readyAt = null;
        base.Reset();
    }
}
