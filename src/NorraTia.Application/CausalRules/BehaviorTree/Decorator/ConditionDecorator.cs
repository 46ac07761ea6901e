namespace NorraTia.Application.CausalRules.BehaviorTree.Decorator;

/// <summary>
/// Condition decorator — runs the predicate against the context. If
/// true, ticks the child; if false, returns Failure without ticking the child.
/// </summary>
public sealed class ConditionDecorator : DecoratorNode
{
    private readonly Func<IBehaviorTreeContext, bool> _predicate;
    private readonly string _description;

    public ConditionDecorator(IBehaviorTreeNode child, Func<IBehaviorTreeContext, bool> predicate, string description)
        : base(child)
    {
        _predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        // A null description becomes an empty string, so the recorded detail and CheckJson are
        // never null.
        _description = description ?? string.Empty;
    }

    public override string Kind => "Condition";
    public string CheckJson => _description;

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // A passing predicate records nothing here, and the child's result is returned as is.
        if (!_predicate(ctx))
        {
            ctx.RecordTick(Kind, BehaviorTreeTickResult.Failure, _description);
            return BehaviorTreeTickResult.Failure;
        }

        return await Child.TickAsync(ctx, ct);
    }
}
