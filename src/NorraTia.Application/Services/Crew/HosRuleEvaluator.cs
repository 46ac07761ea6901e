using Microsoft.Extensions.Logging;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Domain.Enums;
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Services.Crew;

/// <summary>
/// Evaluates whether a crew assignment's accrued on-duty time exceeds the era-conditioned
/// Hours-of-Service limit, using the rule condition evaluator
/// (<c>ExpressionParser</c> + <c>ExpressionEvaluator</c>).
/// </summary>
public sealed class HosRuleEvaluator : IHosRuleEvaluator
{
    private readonly ILogger<HosRuleEvaluator>? _logger;

    // The condition is a constant string, so it is parsed once for the process lifetime;
    // the evaluator runs the parsed tree against a per-invocation context.
    private static readonly ExpressionEvaluator Evaluator = new();
    /// <summary>
    /// A parse failure here surfaces when the type first initializes, not inside Evaluate's try
    /// block.
    /// </summary>
    private static readonly ExpressionNode ConditionNode = new ExpressionParser().Parse(
        HosEnforcementRule.ConditionExpression);

    public HosRuleEvaluator(ILogger<HosRuleEvaluator>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// The limit is always resolved from the era table; the evaluator never reads HosActionParams
    /// stored on the rule row.
    /// </summary>
    public HosRuleResult Evaluate(RailroadEra era, double onDutyMinutes)
    {
        var limitMinutes = HosEnforcementRule.LimitMinutesForEra(era);

        bool isViolation;

        try
        {
            var context = new RuleEvaluationContext();
            context.RegisterElement(
                "crew", new CrewHosElement(onDutyMinutes, limitMinutes));

            // The shared static Evaluator is used from every call, so concurrent calls rely on it
            // keeping no per-call state.
            var result = Evaluator.Evaluate(ConditionNode, context);

            // Boolean and numeric results are coerced to a violation flag; anything else
            // counts as no violation.
            isViolation = result switch
            {
                bool b => b, int i => i != 0, decimal d => d != 0m, _ => false,
            };
        }
        catch (Exception ex)
        {
            // Logging is skipped when no logger was injected; the fallback result is returned
            // either way.
            _logger?.LogWarning(ex,
                "HOS rule evaluation failed for era {Era}; falling back to direct " +
                "limit comparison ({Limit}min)", era, limitMinutes);

            // Fall back to the same comparison the condition expresses.
            isViolation = onDutyMinutes > limitMinutes;
        }

        return new HosRuleResult(LimitMinutes: limitMinutes, IsViolation: isViolation);
    }

    /// <summary>
    /// Exposes the two values as element "crew" so the condition can resolve crew.onDutyMinutes and
    /// crew.hosLimitMinutes.
    /// </summary>
    private sealed class CrewHosElement : IStatefulElement
    {
        private readonly double _onDutyMinutes;
        private readonly int _hosLimitMinutes;

        public CrewHosElement(double onDutyMinutes, int hosLimitMinutes)
        {
            _onDutyMinutes = onDutyMinutes;
            _hosLimitMinutes = hosLimitMinutes;
        }

        public string ElementId => "crew-hos";

        public ElementType ElementType => ElementType.Equipment;

        public IReadOnlyList<string> PropertyNames =>
        [
            "onDutyMinutes",
            "hosLimitMinutes",
        ];

        /// <summary>
        /// Names outside PropertyNames yield null rather than throwing.
        /// </summary>
        public object? GetProperty(string propertyName)
            => propertyName switch
            {
                // The rule expression addresses these properties by their camelCase names.
                "onDutyMinutes" => _onDutyMinutes,
                "hosLimitMinutes" => _hosLimitMinutes,
                _ => null,
            };
    }
}
