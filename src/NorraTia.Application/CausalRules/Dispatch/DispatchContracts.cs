using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Dispatch;

/// <summary>
/// Dispatches a causal rule over a specific bridge.
/// </summary>
public interface IBridgeDispatcher
{
    /// <summary>
    /// Each dispatcher serves exactly one bridge kind, which lets a caller pick a dispatcher by
    /// this value.
    /// </summary>
    BridgeKind BridgeKind { get; }

    Task<DispatchResult> DispatchAsync(CausalRule rule, IBehaviorTreeContext ctx, TriggerSignal signal, CancellationToken ct = default);
}

/// <summary>
/// Append-only log of causal rule firings.
/// </summary>
public interface ICausalRuleFiringLog
{
    /// <summary>
    /// Firings are only appended; there is no update or removal through this interface.
    /// </summary>
    Task AppendAsync(CausalRuleFiring firing, CancellationToken ct = default);
}
