namespace NorraTia.Application.CausalRules.BehaviorTree.Composite;

/// <summary>
/// Runs its single child N times in sequence. Returns
/// <see cref="BehaviorTreeTickResult.Success"/> after the Nth success;
/// <see cref="BehaviorTreeTickResult.Failure"/> on the first child failure
/// (no further iterations).
/// </summary>
public sealed class RepeatNode : CompositeNode
{
    private readonly int _count;

    /// <summary>
    /// Completed iterations survive across Running ticks, so a resumed repeat continues its count.
    /// </summary>
    private int _completed;

    public RepeatNode(IBehaviorTreeNode child, int count) : base(new[] { child })
    {
        // Zero or negative counts are rejected, so every repeat runs its child at least once.
        if (count <= 0)
            throw new ArgumentException("Repeat count must be > 0", nameof(count));

        _count = count;
    }

    public override string Kind => "Repeat";

    public int Count => _count;

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        while (_completed < _count)
        {
            var r = await Children[0].TickAsync(ctx, ct);
            ctx.RecordTick(Kind, r, $"iter {_completed + 1}/{_count}");

            // Returns without counting, so the same iteration resumes on the next tick.
            if (r == BehaviorTreeTickResult.Running)
            {
                return BehaviorTreeTickResult.Running;
            }

            if (r == BehaviorTreeTickResult.Failure)
            {
                // A failure discards progress; the next tick starts again from iteration 1.
                Reset();
                return BehaviorTreeTickResult.Failure;
            }

            _completed++;
            // Reset the child between iterations so it re-runs cleanly. Without
            // this a child that succeeds in iter N would short-circuit on iter
            // N+1 (its own state machine still says Success).
            Children[0].Reset();
        }

        // Resetting after success lets the same node run a full new set of iterations later.
        Reset();
        return BehaviorTreeTickResult.Success;
    }

    public override void Reset()
    {
        _completed = 0;
        base.Reset();
    }
}
