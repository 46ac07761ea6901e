namespace NorraTia.Application.CausalRules.BehaviorTree.Decorator;

/// <summary>
/// Cooldown decorator — after the child fires Success, this decorator returns Failure
/// for <see cref="SimMinutes"/> simulated minutes regardless of child state.
/// Useful to rate-limit a rule (e.g. "broken vibration sensor fires at most once per 60 simulated minutes").
/// </summary>
public sealed class CooldownDecorator : DecoratorNode
{
    private readonly int _simMinutes;
    private DateTime? _lastFiredAt;

    public CooldownDecorator(IBehaviorTreeNode child, int simMinutes) : base(child)
    {
        if (simMinutes < 0) throw new ArgumentException("simMinutes must be >= 0", nameof(simMinutes));
        _simMinutes = simMinutes;
    }

    public override string Kind => "Cooldown";
    public int SimMinutes => _simMinutes;

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // The window is measured from the last child Success. With 60 minutes and a Success at
        // 10:00, ticks fail until 11:00. A zero-minute cooldown never blocks.
        if (_lastFiredAt is { } last && ctx.SimTimeUtc < last.AddMinutes(_simMinutes))
        {
            ctx.RecordTick(Kind, BehaviorTreeTickResult.Failure, "cooldown-active");
            return BehaviorTreeTickResult.Failure;
        }

        // Failure and Running leave the timestamp unchanged, so only a Success starts a new
        // cooldown.
        var result = await Child.TickAsync(ctx, ct);
        if (result == BehaviorTreeTickResult.Success)
            _lastFiredAt = ctx.SimTimeUtc;
        return result;
    }

    public override void Reset()
    {
        _lastFiredAt = null;
        base.Reset();
    }
}
