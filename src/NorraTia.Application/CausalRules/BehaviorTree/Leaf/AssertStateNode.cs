namespace NorraTia.Application.CausalRules.BehaviorTree.Leaf;

/// <summary>
/// Asserts a named state on an entity. Each tick: write the entity's state to the dispatcher's
/// WorldState and record the tick. Useful as the terminal node of a selector branch (e.g.
/// "if WorkOrderAssigned, set FirstCaller's state to InProgress").
/// </summary>
public sealed class AssertStateNode : LeafNode
{
    private readonly string _stateName;
    private readonly string _entityRef;

    /// <summary>
    /// Both arguments are required; a null, empty or whitespace-only value fails at construction,
    /// not at tick time.
    /// </summary>
    public AssertStateNode(string stateName, string entityRef)
    {
        if (string.IsNullOrWhiteSpace(stateName)) throw new ArgumentException("stateName is required", nameof(stateName));
        if (string.IsNullOrWhiteSpace(entityRef)) throw new ArgumentException("entityRef is required", nameof(entityRef));
        _stateName = stateName;
        _entityRef = entityRef;
    }

    public override string Kind => "AssertState";
    public string StateName => _stateName;
    public string EntityRef => _entityRef;

    public override Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // The key is the entity reference plus ".state", so every AssertState on the same entity
        // overwrites one slot. The last node ticked wins.
        ctx.WorldState.Write($"{_entityRef}.state", _stateName);
        ctx.RecordTick(Kind, BehaviorTreeTickResult.Success, $"{_entityRef}→{_stateName}");
        return Task.FromResult(BehaviorTreeTickResult.Success);
    }
}
