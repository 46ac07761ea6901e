namespace NorraTia.Application.CausalRules.Dispatch;

using System.Diagnostics;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.BehaviorTree.Parsing;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Shared dispatch scaffolding for the B1–B4 bridge wirings. Holds the single
/// per-rule evaluation path (probability gate → parse → deterministic tick cap →
/// sink-write → trace + latency export) the four wirings share while each
/// subclass owns its domain sink.
///
/// <para><b>Deterministic tick cap.</b> A rule's tree is author-controlled, so
/// the dispatcher drives the parsed tree with its OWN bounded loop. A root that
/// stays Running for 10,000 ticks therefore fails deterministically here
/// (ADR-0175 §7.1, CR-3).</para>
///
/// <para>The dispatchers consume only the already-activated rule's
/// deserialized behavior tree (ADR-0171 / ADR-0173).</para>
/// </summary>
public abstract class BridgeDispatcherBase : IBridgeDispatcher
{
    protected readonly IApplicationDbContext Db;

    protected BridgeDispatcherBase(IApplicationDbContext db)
    {
        Db = db;
    }

    public abstract BridgeKind BridgeKind { get; }

    public async Task<DispatchResult> DispatchAsync(
        CausalRule rule,
        IBehaviorTreeContext ctx,
        TriggerSignal signal,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();

        // Probability gate: a sub-1 probability rolls a Random seeded from the
        // rule id and the sim time, so the outcome is reproducible.
        if (rule.Probability < 1.0m)
        {
            // The seed XORs the rule id hash with the sim-tick hash. This gives the same roll for
            // the same rule at the same sim instant, with no dependence on the context Rng.
            var roll = new Random((rule.Id.GetHashCode() ^ signal.SimTimeUtc.Ticks.GetHashCode()));
            // A rule is skipped when roll > Probability. For example, Probability 0.3 fires on
            // rolls of 0.3 or lower, so roughly 30% of the time.
            if ((decimal)roll.NextDouble() > rule.Probability)
            {
                ctx.RecordTick(BridgeKind.ToString(), BehaviorTreeTickResult.Failure, "probability-gate-skip");
                // A skip is returned as a Failure result with zero writes and no sink call.
                return new DispatchResult(BehaviorTreeTickResult.Failure, ctx.ExportTraceJson(), (int)sw.ElapsedMilliseconds, 0);
            }
        }

        // Deserialize the activated rule's behavior tree (ADR-0171). A malformed
        // rule body downgrades to a recorded failure (H5) — the eval loop
        // never hard-fails on one bad rule.
        IBehaviorTreeNode root;
        try
        {
            // Only FormatException is caught. Other exceptions from parsing propagate to the
            // caller.
            root = BehaviorTreeJsonParser.Parse(rule.BehaviorTreeJson);
        }
        catch (FormatException ex)
        {
            ctx.RecordTick(BridgeKind.ToString(), BehaviorTreeTickResult.Failure, $"parse-error: {ex.Message}");
            return new DispatchResult(BehaviorTreeTickResult.Failure, ctx.ExportTraceJson(), (int)sw.ElapsedMilliseconds, 0);
        }

        // Deterministic bounded loop: keep ticking until the root leaves Running,
        // bounded by the 10k cap.
        var ticks = 0;
        BehaviorTreeTickResult last;
        do
        {
            last = await root.TickAsync(ctx, ct);
            // The counter only grows on Running results, so the tree is ticked 10,000 times before
            // the cap forces Failure.
            if (last == BehaviorTreeTickResult.Running && ++ticks >= 10_000)
            {
                ctx.RecordTick(BridgeKind.ToString(), BehaviorTreeTickResult.Failure, "tick-cap-exceeded");
                last = BehaviorTreeTickResult.Failure;
                break;
            }
        } while (last == BehaviorTreeTickResult.Running);

        var writes = 0;
        if (last == BehaviorTreeTickResult.Success)
        {
            // The directive is read from the same behavior-tree JSON. Only a Success result
            // reaches the sink.
            var directive = DispatchDirective.From(rule.BehaviorTreeJson);
            writes = await WriteSinkAsync(rule, directive, ctx, signal, ct);
            ctx.RecordTick(BridgeKind.ToString(), BehaviorTreeTickResult.Success, $"sink-writes={writes}");
        }

        return new DispatchResult(last, ctx.ExportTraceJson(), (int)sw.ElapsedMilliseconds, writes);
    }

    /// <summary>
    /// Write the bridge's domain artifact. Returns the number of rows mutated.
    /// No-op (returns 0) when the sink's subject entity isn't present in this
    /// slice (the H5 dormancy degradation path).
    /// </summary>
    protected virtual Task<int> WriteSinkAsync(
        CausalRule rule,
        DispatchDirective directive,
        IBehaviorTreeContext ctx,
        TriggerSignal signal,
        CancellationToken ct)
    {
        // A subclass that does not override this writes nothing and reports 0.
        return Task.FromResult(0);
    }
}
