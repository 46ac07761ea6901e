/*
 * Outcomes of a causal rule firing, numbered 0 to 4 by order.
 */
namespace NorraTia.Domain.Entities.RailCommand
{
    public enum CausalRuleFiringOutcome
    {
        Success,
        Failure,
        Aborted,
        CooldownSkipped,
        Skipped
    }
}
