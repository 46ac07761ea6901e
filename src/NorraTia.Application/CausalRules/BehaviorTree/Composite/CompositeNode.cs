namespace NorraTia.Application.CausalRules.BehaviorTree.Composite;

/// <summary>
/// Composite nodes own one or more children and combine their tick results per their kind.
/// On construction, callers supply the children list; the node owns the children for the
/// rest of the tree's lifetime.
/// </summary>
public abstract class CompositeNode : IBehaviorTreeNode
{
    protected readonly List<IBehaviorTreeNode> Children;
    /// <summary>
    /// The base class never advances Cursor. Reset returns it to zero for subclasses that step
    /// through children.
    /// </summary>
    protected int Cursor;

    protected CompositeNode(IEnumerable<IBehaviorTreeNode> children)
    {
        ArgumentNullException.ThrowIfNull(children);
        // The children are copied into a list, so later changes to the caller's sequence do not
        // reach the node.
        Children = children.ToList();
    }

    public abstract string Kind { get; }

    public abstract Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default);

    public virtual void Reset()
    {
        Cursor = 0;
        foreach (var child in Children)
            child.Reset();
    }

    public IReadOnlyList<IBehaviorTreeNode> ChildrenView => Children;
}
