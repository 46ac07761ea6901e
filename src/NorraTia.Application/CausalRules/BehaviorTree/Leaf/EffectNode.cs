/*
 * Applies a fixed list of path-based mutations to the shared world state on every tick, in list
 * order, then records one tick entry and reports Success. Set writes its value outright. Add and
 * Subtract read the current value, coerce it to decimal and write back the sum or difference, so
 * each further tick keeps accumulating on the same path.
 */
namespace NorraTia.Application.CausalRules.BehaviorTree.Leaf;

/// <summary>
/// Applies one or more (path, op, value) mutations to the dispatcher's shared WorldState.
/// op is one of "set" | "add" | "subtract". Path uses dot-notation (e.g. "InspectorAgent.fatigue").
/// Always returns Success — mutations are considered terminal once applied.
/// </summary>
public sealed class EffectNode : LeafNode
{
    private readonly IReadOnlyList<EffectMutation> _mutations;

    public EffectNode(IEnumerable<EffectMutation> mutations)
    {
        // The input is copied to an array once, so later changes to the caller's sequence do not
        // alter this node.
        _mutations = (mutations ?? throw new ArgumentNullException(nameof(mutations))).ToArray();
    }

    public override string Kind => "Effect";

    public IReadOnlyList<EffectMutation> Mutations => _mutations;

    public override Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        foreach (var mutation in _mutations)
            mutation.Apply(ctx.WorldState);
        ctx.RecordTick(Kind, BehaviorTreeTickResult.Success, $"mutations={_mutations.Count}");
        return Task.FromResult(BehaviorTreeTickResult.Success);
    }
}

public abstract record EffectMutation(string Path)
{
    /// <summary>Coerces a value to decimal.</summary>
    protected static decimal ToDecimal(object? value) =>
        value switch
        {
            null                 => 0m,
            decimal d            => d,
            int i                => i,
            long l               => l,
            double dbl           => (decimal)dbl,
            float f              => (decimal)f,
            bool b               => b ? 1m : 0m,
            _                    => decimal.TryParse(value.ToString(), out var p) ? p : 0m,
        };

    public abstract void Apply(IWorldState state);
}

public sealed record SetMutation(string Path, object? Value) : EffectMutation(Path)
{
    public override void Apply(IWorldState state) => state.Write(Path, Value);
}

public sealed record AddMutation(string Path, decimal Delta) : EffectMutation(Path)
{
    public override void Apply(IWorldState state)
    {
        // A missing, null or unparsable value reads as 0, so adding 5 to an unset path writes 5,
        // while a stored string "12" parses and becomes 17.
        var current = ToDecimal(state.Read(Path));
        state.Write(Path, current + Delta);
    }
}

public sealed record SubtractMutation(string Path, decimal Delta) : EffectMutation(Path)
{
    public override void Apply(IWorldState state)
    {
        var current = ToDecimal(state.Read(Path));
        state.Write(Path, current - Delta);
    }
}
