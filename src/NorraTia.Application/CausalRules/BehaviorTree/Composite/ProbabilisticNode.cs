using System.Linq;

namespace NorraTia.Application.CausalRules.BehaviorTree.Composite;

/// <summary>
/// Picks a single child per invocation by weighted-random draw. The pick is
/// kept while the chosen child returns <see cref="BehaviorTreeTickResult.Running"/>
/// and cleared once it completes.
///
/// Weights must be non-negative and sum to > 0. Children with weight 0 are picked
/// never.
///
/// The RNG is injected via constructor (<c>System.Random rng</c>).
/// <c>Random.Shared</c> is **NEVER** used (ADR-0192 cross-slice determinism) —
/// passing <c>null</c> for <paramref name="rng"/> throws. The optional
/// <paramref name="seed"/> is exposed through <see cref="Seed"/>.
/// </summary>
public sealed class ProbabilisticNode : CompositeNode
{
    /// <summary>
    /// Indexes line up with Children: weight i belongs to child i.
    /// </summary>
    private readonly double[] _weights;
    private readonly Random _rng;
    /// <summary>
    /// Holds the chosen child index while that child is Running; null means the next tick draws
    /// again.
    /// </summary>
    private int? _chosen;

    public ProbabilisticNode(
        IEnumerable<(double Weight, IBehaviorTreeNode Child)> choices,
        Random rng,
        int? seed = null)
        : base(choices.Select(c => c.Child))
    {
        // Validation runs after the base constructor, so choices is enumerated twice; pass a
        // materialised collection.
        _rng = rng ?? throw new ArgumentNullException(
            nameof(rng),
            "ProbabilisticNode requires a deterministic Random (ADR-0192) — never Random.Shared.");

        _weights = choices.Select(c => c.Weight).ToArray();
        if (_weights.Length == 0)
            throw new ArgumentException("Probabilistic requires at least one choice", nameof(choices));
        if (Array.Exists(_weights, w => w < 0))
            throw new ArgumentException("Weights must be >= 0", nameof(choices));
        // The sum is checked as well as non-negativity because all-zero weights would make every
        // draw fall through.
        if (_weights.Sum() <= 0)
            throw new ArgumentException("Weight sum must be > 0", nameof(choices));

        Seed = seed;
    }

    public override string Kind => "Probabilistic";

    public IReadOnlyList<double> Weights => _weights;

    /// <summary>
    /// Only stored for inspection; the draws come from the injected Random, not from this value.
    /// </summary>
    public int? Seed { get; }

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // Reusing the earlier pick keeps a Running child in charge instead of redrawing on every
        // tick.
        _chosen ??= PickChild();

        var r = await Children[_chosen.Value].TickAsync(ctx, ct);
        ctx.RecordTick(Kind, r, $"chose={_chosen.Value} weight={_weights[_chosen.Value]}");

        // Success and Failure both clear the pick, so the next tick makes a fresh weighted draw.
        if (r != BehaviorTreeTickResult.Running)
        {
            Reset();
        }
        return r;
    }

    public override void Reset()
    {
        _chosen = null;
        base.Reset();
    }

    /// <summary>
    /// Roulette-wheel selection by weight. Uses the node's injected
    /// <see cref="Random"/> (constructor parameter) — never
    /// <c>Random.Shared</c> per ADR-0192.
    /// </summary>
    private int PickChild()
    {
        var total = _weights.Sum();
        // Example: weights 1, 3 give total 4; r in [0,1) picks child 0 and r in [1,4) picks child
        // 1.
        var r = _rng.NextDouble() * total;
        var acc = 0.0;
        for (var i = 0; i < _weights.Length; i++)
        {
            acc += _weights[i];
            // Strict less-than means a zero-weight child never wins, because acc does not grow
            // past r at that child.
            if (r < acc)
            {
                return i;
            }
        }
        // Fallback for floating-point rounding where r is not below the accumulated total.
        return _weights.Length - 1;
    }
}
