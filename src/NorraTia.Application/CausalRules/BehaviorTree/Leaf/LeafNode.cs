namespace NorraTia.Application.CausalRules.BehaviorTree.Leaf;

/// <summary>
/// Leaf nodes are the actual work in a behavior tree — they terminate the recursion
/// and produce one of three results (Success / Failure / Running) on each tick.
/// </summary>
public abstract class LeafNode : IBehaviorTreeNode
{
    public abstract string Kind { get; }

    public abstract Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default);

    /// <summary>
    /// Override this in any leaf that keeps state across ticks, so that a parent reset can clear
    /// it.
    /// </summary>
    public virtual void Reset() { /* leaves are stateless between ticks by default */ }
}
