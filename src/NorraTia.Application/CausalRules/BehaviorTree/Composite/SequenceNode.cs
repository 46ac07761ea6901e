namespace NorraTia.Application.CausalRules.BehaviorTree.Composite;

/// <summary>
/// Runs its children left-to-right; advances on <see cref="BehaviorTreeTickResult.Success"/>;
/// returns <see cref="BehaviorTreeTickResult.Failure"/> on the first child failure
/// (and resets, so the next tick starts again from the first child); returns
/// <see cref="BehaviorTreeTickResult.Running"/> while a child is still in flight.
/// Returns Success when every child succeeds in sequence. (Sequence = logical AND.)
/// </summary>
public sealed class SequenceNode : CompositeNode
{
    public SequenceNode(IEnumerable<IBehaviorTreeNode> children) : base(children)
    {
    }

    public override string Kind => "Sequence";

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // With no children the loop is skipped and the sequence returns Success.
        while (Cursor < Children.Count)
        {
            // Cursor persists between ticks, so children that already succeeded are not re-run
            // when resuming.
            var r = await Children[Cursor].TickAsync(ctx, ct);
            ctx.RecordTick(Kind, r, $"child[{Cursor}]={Children[Cursor].Kind}");

            switch (r)
            {
                case BehaviorTreeTickResult.Failure:
                    Reset();
                    return BehaviorTreeTickResult.Failure;
                case BehaviorTreeTickResult.Running:
                    return BehaviorTreeTickResult.Running;
                default:
                    // Success — move to the next child.
                    Cursor++;
                    break;
            }
        }

        // Reset before returning so a later tick runs the whole sequence again.
        Reset();
        return BehaviorTreeTickResult.Success;
    }
}
