using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// One row per causal-rule firing. Append-only. TraceJson carries
/// the behavior tree trace explaining why an effect was applied.
///
/// CausalRuleOverrideId is set when the firing came from a tenant override.
/// </summary>
public class CausalRuleFiring
{
    public Guid Id { get; private set; }

    public Guid CausalRuleId { get; private set; }

    public Guid? CausalRuleOverrideId { get; private set; }

    /// <summary>Source context.</summary>
    public Guid? TenantId { get; private set; }
    public Guid? LayoutId { get; private set; }
    public BridgeKind BridgeKind { get; private set; }
    public TriggerKind TriggerKind { get; private set; }

    /// <summary>Raw trigger event recorded at the time the rule was considered.</summary>
    public string TriggerContextJson { get; private set; } = string.Empty;

    public CausalRuleFiringOutcome OutcomeKind { get; private set; }

    /// <summary>Trace from the behavior tree evaluator.</summary>
    public string TraceJson { get; private set; } = string.Empty;

    public DateTime FiredAtSimTime { get; private set; }
    public DateTime FiredAtUtc { get; private set; }
    public int DurationMs { get; private set; }

    /// <summary>
    /// Operations event produced by the firing, if any.
    /// </summary>
    public Guid? OperationsEventId { get; private set; }

    private CausalRuleFiring() { }

    /// <summary>
    /// Id and FiredAtUtc are assigned here; FiredAtSimTime is the simulation clock supplied by the
    /// caller. The JSON strings and durationMs are stored unvalidated.
    /// </summary>
    public static CausalRuleFiring Record(
        Guid causalRuleId,
        BridgeKind bridge,
        TriggerKind trigger,
        string triggerContextJson,
        CausalRuleFiringOutcome outcome,
        string traceJson,
        DateTime firedAtSimTime,
        int durationMs,
        Guid? tenantId = null,
        Guid? layoutId = null,
        Guid? overrideId = null,
        Guid? operationsEventId = null)
    {
        // Nothing is trimmed or checked, so the trigger context and trace are kept exactly as the
        // evaluator produced them.
        return new CausalRuleFiring
        {
            Id = Guid.NewGuid(),
            CausalRuleId = causalRuleId,
            CausalRuleOverrideId = overrideId,
            TenantId = tenantId,
            LayoutId = layoutId,
            BridgeKind = bridge,
            TriggerKind = trigger,
            TriggerContextJson = triggerContextJson,
            OutcomeKind = outcome,
            TraceJson = traceJson,
            FiredAtSimTime = firedAtSimTime,
            FiredAtUtc = DateTime.UtcNow,
            DurationMs = durationMs,
            OperationsEventId = operationsEventId,
        };
    }
}
