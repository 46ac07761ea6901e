using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Dispatch;
/// <summary>
/// Result of a single bridge dispatch. Captured by the orchestrator and persisted via
/// <see cref="ICausalRuleFiringLog"/>; <see cref="Outcome"/> mirrors the BT tick result
/// the bridge produced. <see cref="TraceJson"/> is the serialized per-firing
/// <see cref="BehaviorTreeContext"/> trace. <see cref="DurationMs"/> is wall-clock.
/// </summary>
public sealed record DispatchResult(
    BehaviorTreeTickResult Outcome,
    string TraceJson,
    int DurationMs,
    int SinkWrites = 0);
