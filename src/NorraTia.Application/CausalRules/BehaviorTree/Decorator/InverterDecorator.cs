/*
 * Wraps one child and swaps its Success and Failure, so a rule can fire when the child's condition
 * does not hold; any other result, such as Running, passes through unchanged.
 */
namespace NorraTia.Application.CausalRules.BehaviorTree.Decorator;

/// <summary>
/// Inverter decorator — Success → Failure, Failure → Success, Running stays Running.
/// </summary>
public sealed class InverterDecorator : DecoratorNode
{
    public InverterDecorator(IBehaviorTreeNode child) : base(child) { }

    public override string Kind => "Inverter";

    public override async Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        var result = await Child.TickAsync(ctx, ct);
        var finalResult = result switch
        {
            BehaviorTreeTickResult.Success => BehaviorTreeTickResult.Failure,
            BehaviorTreeTickResult.Failure => BehaviorTreeTickResult.Success,
            _                              => BehaviorTreeTickResult.Running,
        };
        // The detail keeps the child's own result, so a trace can tell an inversion apart from a
        // plain failure.
        ctx.RecordTick(Kind, finalResult, $"from={result}");
        return finalResult;
    }
}
