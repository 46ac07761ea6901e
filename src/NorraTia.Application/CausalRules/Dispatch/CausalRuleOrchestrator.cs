using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using System.Text.Json;

namespace NorraTia.Application.CausalRules.Dispatch;
/// <summary>
/// Composes the slice-92 triggers, slice-93 BT, and slice-94 bridges into a single
/// event-driven orchestration. Subscribes to <see cref="ITriggerHandler"/>s by kind;
/// when a trigger fires, resolves matching rules, dispatches each one, and persists
/// the outcome as an immutable <see cref="CausalRuleFiring"/>.
///
/// <para><b>Cascade guard.</b> A rule that succeeds emits a CrossRule signal, which is
/// routed back through the orchestrator, so the orchestrator owns the recursion budget.
/// The default <see cref="MaxCascadeDepth"/> is 16; a signal that would exceed that
/// depth is dropped without an exception, since dropping is the documented safety
/// mechanism. Each rule fires at most once per cascade.</para>
///
/// <para><b>Feature flag.</b> Every entry checks the global CausalEngine flag; when
/// off, the orchestrator silently no-ops. This lets the orchestration land
/// dark-shipped — runtime activation is a one-line config flip.</para>
/// </summary>
public sealed class CausalRuleOrchestrator
{
    /// <summary>
    /// The guard drops only when depth exceeds this, so depths 0 through 16 all run: a root signal
    /// plus up to sixteen chained CrossRule hops.
    /// </summary>
    public const int MaxCascadeDepth = 16;

    private readonly IReadOnlyDictionary<BridgeKind, IBridgeDispatcher> _dispatchers;
    private readonly IReadOnlyDictionary<TriggerKind, ITriggerHandler> _handlers;
    private readonly ICausalRuleFiringLog _firingLog;
    private readonly IFeatureFlagService _featureFlags;

    public CausalRuleOrchestrator(
        IEnumerable<IBridgeDispatcher> dispatchers,
        IEnumerable<ITriggerHandler> handlers,
        ICausalRuleFiringLog firingLog,
        IFeatureFlagService featureFlags)
    {
        // ToDictionary throws on a duplicate key, so registering two dispatchers with the same
        // BridgeKind fails at construction rather than picking one silently.
        _dispatchers = dispatchers.ToDictionary(d => d.BridgeKind);
        // Same rule for handlers: at most one handler per TriggerKind, and a duplicate throws
        // here.
        _handlers = handlers.ToDictionary(h => h.Kind);
        _firingLog = firingLog;
        _featureFlags = featureFlags;
    }

    /// <summary>
    /// Routes a trigger signal through the orchestrator. The same <paramref name="signal"/>
    /// may carry any payload shape; the kind-specific handler interprets it. Cross-rule
    /// cascades are routed internally with a new <see cref="TriggerSignal"/>; the
    /// recursion budget is enforced via the cascade depth.
    /// </summary>
    public async Task<int> RouteAsync(TriggerSignal signal, IBehaviorTreeContext ctx, CancellationToken ct = default)
    {
        // The flag is checked only on this public entry; recursive cascade calls skip it, so
        // flipping the flag mid-cascade does not stop a cascade already running.
        if (!await _featureFlags.IsEnabledAsync("CausalEngine", ct))
        {
            return 0;
        }

        // One ordinal slug set is shared by the whole cascade, so a rule fires at most once per
        // root signal, and slugs differing only in case count as different rules.
        return await RouteInternalAsync(signal, ctx, firedSlugs: new HashSet<string>(StringComparer.Ordinal), depth: 0, ct);
    }

    private async Task<int> RouteInternalAsync(
        TriggerSignal signal,
        IBehaviorTreeContext ctx,
        HashSet<string> firedSlugs,
        int depth,
        CancellationToken ct)
    {
        // A depth-17 call returns 0 before resolving candidates, so that hop adds nothing to the
        // fired count.
        if (depth > MaxCascadeDepth)
        {
            // Documented bound; drop without an exception.
            return 0;
        }

        // Matching is exact and case-sensitive; an unknown or differently cased kind string yields
        // no firings instead of an exception.
        if (!TryParseTriggerKind(signal.Kind, out var kind))
        {
            return 0;
        }

        if (!_handlers.TryGetValue(kind, out var handler))
        {
            return 0;
        }

        var candidates = await handler.ResolveCandidatesAsync(signal, ct);
        var firedCount = 0;

        foreach (var rule in candidates)
        {
            // The slug is claimed before the dispatcher lookup, so a rule with no registered
            // dispatcher is still marked as fired and cannot run later in the same cascade.
            if (!firedSlugs.Add(rule.Slug)) continue;       // dedupe within the cascade
            if (!_dispatchers.TryGetValue(rule.BridgeKind, out var dispatcher)) continue;

            var result = await dispatcher.DispatchAsync(rule, ctx, signal, ct);
            // Counted for every dispatch regardless of outcome, so Failure and Skipped firings add
            // to the returned total too.
            firedCount++;

            // Any tick result other than Success or Failure is recorded as Skipped.
            var outcome = result.Outcome switch
            {
                BehaviorTreeTickResult.Success => CausalRuleFiringOutcome.Success,
                BehaviorTreeTickResult.Failure => CausalRuleFiringOutcome.Failure,
                _ => CausalRuleFiringOutcome.Skipped,
            };

            var firing = CausalRuleFiring.Record(
                causalRuleId: rule.Id,
                bridge: rule.BridgeKind,
                trigger: rule.TriggerKind,
                triggerContextJson: SerializeSignal(signal),
                outcome: outcome,
                traceJson: result.TraceJson,
                firedAtSimTime: signal.SimTimeUtc,
                durationMs: result.DurationMs,
                tenantId: signal.OrganizationId,
                layoutId: signal.LayoutId);

            // The firing is persisted before any downstream cascade starts, so this rule's record
            // exists even if a later dispatch in the cascade throws.
            await _firingLog.AppendAsync(firing, ct);

            // When a rule Succeeds, emit a CrossRule signal for any rule whose
            // BeforeRuleSlug equals this rule's slug — the ordering half of cross-rule.
            if (result.Outcome == BehaviorTreeTickResult.Success)
            {
                var downstreamSignal = new TriggerSignal(
                    Kind: "CrossRule",
                    SimTimeUtc: signal.SimTimeUtc,
                    Payload: new CrossRulePayload(rule.Slug, "Success"),
                    OrganizationId: signal.OrganizationId,
                    LayoutId: signal.LayoutId);

                // Recursion is depth-first: the whole downstream chain runs before the next
                // candidate in this loop is dispatched.
                firedCount += await RouteInternalAsync(downstreamSignal, ctx, firedSlugs, depth + 1, ct);
            }
        }

        return firedCount;
    }

    /// <summary>
    /// The payload is flattened with ToString() rather than serialized as an object, so its stored
    /// form depends on the payload type's ToString.
    /// </summary>
    private static string SerializeSignal(TriggerSignal signal)
        => JsonSerializer.Serialize(new
        {
            signal.Kind,
            signal.SimTimeUtc,
            payload = signal.Payload?.ToString(),
            signal.OrganizationId,
            signal.EntityId,
            signal.EntityType,
            signal.LayoutId,
            signal.CarrierId,
        });

    private static bool TryParseTriggerKind(string s, out TriggerKind kind)
    {
        switch (s)
        {
            case "Event": kind = TriggerKind.Event; return true;
            case "Scheduled": kind = TriggerKind.Scheduled; return true;
            case "StateCondition": kind = TriggerKind.StateCondition; return true;
            case "AccumulatorThreshold": kind = TriggerKind.AccumulatorThreshold; return true;
            case "CrossRule": kind = TriggerKind.CrossRule; return true;
            // The out value is only a placeholder for the false case; callers must ignore it.
            default: kind = TriggerKind.Event; return false;
        }
    }
}
