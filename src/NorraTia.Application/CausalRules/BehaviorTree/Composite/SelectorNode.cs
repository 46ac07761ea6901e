namespace NorraTia.Application.CausalRules.BehaviorTree.Composite;

/// <summary>
/// Tries children left-to-right; the first to return
/// <see cref="BehaviorTreeTickResult.Success"/> wins. Failure of one child
/// advances to the next; <see cref="BehaviorTreeTickResult.Running"/> halts
/// and is resumed on the next tick. (Selector = logical OR.)
/// </summary>
public sealed class SelectorNode : CompositeNode
{
    public SelectorNode(IEnumerable<IBehaviorTreeNode> children) : base(children)
    {
    }

    public override string Kind => "Selector";

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // With no children the loop is skipped and the selector returns Failure.
        while (Cursor < Children.Count)
        {
            // Cursor persists across ticks, so a Running child is resumed rather than earlier
            // children re-tried.
            var r = await Children[Cursor].TickAsync(ctx, ct);
            ctx.RecordTick(Kind, r, $"child[{Cursor}]={Children[Cursor].Kind}");

            switch (r)
            {
                case BehaviorTreeTickResult.Success:
                    // Reset rewinds Cursor so the next evaluation starts at the first child again.
                    Reset();
                    return BehaviorTreeTickResult.Success;
                case BehaviorTreeTickResult.Running:
                    return BehaviorTreeTickResult.Running;
                default:
                    // Failure — try next child.
                    Cursor++;
                    break;
            }
        }

        Reset();
        return BehaviorTreeTickResult.Failure;
    }
}
