namespace NorraTia.Application.CausalRules.BehaviorTree.Composite;

/// <summary>
/// Parallel node — ticks every child every tick. Aggregation policy (configurable per node):
/// "RequireAll" — Success only if all children Success (any Failure → Failure).
/// "RequireAny" — Success if any child Success (all Failure → Failure).
/// Running propagates if any child is Running (i.e. wait for the slowest child). Useful for
/// causal rules in which multiple data sources must agree before
/// firing (e.g. vibration anomaly + thermal anomaly + fatigue) or any one of multiple is sufficient.
/// </summary>
public sealed class ParallelNode : CompositeNode
{
    private readonly Policy _policy;

    public ParallelNode(IEnumerable<IBehaviorTreeNode> children, Policy policy = Policy.RequireAll)
        : base(children)
    {
        _policy = policy;
    }

    public override string Kind => "Parallel";
    public Policy AggregationPolicy => _policy;

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        var results = new BehaviorTreeTickResult[Children.Count];
        // Children are ticked one after another, not concurrently, and each sees the state changes
        // made by the ones before it.
        for (int i = 0; i < Children.Count; i++)
            results[i] = await Children[i].TickAsync(ctx, ct);

        // One Running child makes the whole node Running, even when RequireAny already has a
        // Success or RequireAll already has a Failure. No reset happens, so child timers carry on.
        if (Array.Exists(results, r => r == BehaviorTreeTickResult.Running))
        {
            ctx.RecordTick(Kind, BehaviorTreeTickResult.Running, $"policy={_policy} count={results.Length}");
            return BehaviorTreeTickResult.Running;
        }

        // With no children, RequireAll succeeds because the condition holds for an empty set, and
        // RequireAny fails.
        var aggregate = _policy switch
        {
            Policy.RequireAll => Array.TrueForAll(results, r => r == BehaviorTreeTickResult.Success),
            Policy.RequireAny => Array.Exists(results,    r => r == BehaviorTreeTickResult.Success),
            _ => throw new InvalidOperationException($"Unknown parallel policy {_policy}"),
        };
        var final = aggregate ? BehaviorTreeTickResult.Success : BehaviorTreeTickResult.Failure;
        ctx.RecordTick(Kind, final, $"policy={_policy} count={results.Length}");

        // After a final result, every child is reset, so waits and cooldowns beneath this node
        // start over on the next tick. A cooldown under a Parallel does not survive that tick.
        Reset();
        return final;
    }

    public enum Policy { RequireAll, RequireAny }
}
