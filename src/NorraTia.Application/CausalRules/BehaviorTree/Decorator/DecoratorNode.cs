namespace NorraTia.Application.CausalRules.BehaviorTree.Decorator;

/// <summary>
/// Decorators wrap exactly one child and modify its tick result (e.g. invert Success↔Failure)
/// or impose a precondition (e.g. only-tick-when-state-path-equals-value).
/// </summary>
public abstract class DecoratorNode : IBehaviorTreeNode
{
    protected readonly IBehaviorTreeNode Child;

    protected DecoratorNode(IBehaviorTreeNode child)
    {
        Child = child ?? throw new ArgumentNullException(nameof(child));
    }

    public abstract string Kind { get; }

    public abstract Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default);

    /// <summary>
    /// Derived decorators that hold their own timers clear them first and then call this method, so
    /// the reset cascades down to the child.
    /// </summary>
    public virtual void Reset() => Child.Reset();

    public IBehaviorTreeNode ChildView => Child;
}
