namespace NorraTia.Application.CausalRules.Evaluation;

using System.Security.Cryptography;
using System.Text;

using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Per-evaluation context threaded into every BT node. Carries the
/// simulation's deterministic <see cref="Random"/> (ADR-0192; never
/// <c>Random.Shared</c>), the current bounded-context reads, and the
/// ADR-0175 bridge read callbacks.
///
/// <para><b>Why a record-shaped type vs. a mutable POCO.</b> Behavior
/// trees are commonly authored with mutable state (Unity/UE4 patterns);
/// NorraTia's BT layer is forward-time + deterministic + async + audit-
/// replay-friendly, so the per-tick context is intentionally immutable
/// to prevent a node from accidentally mutating shared state in a way
/// that breaks replay (ADR-0171 R4 + ADR-0192).</para>
///
/// <para><b>Why callbacks vs. direct DbContext access.</b> Behavior
/// trees are reusable across the simulator's per-edge evaluation loop
/// (ADR-0144 §5 + ADR-0175); each Condition would otherwise
/// open its own DB round trip on every edge per tick. The callback
/// shape lets the host surface a fast in-memory cached snapshot at
/// tick-time and (optionally) fall through to SQL on cache miss. When a
/// callback is not supplied, a zero-returning default is used.</para>
///
/// <para>The ADR-0175 delegate family stays scoped to the seven
/// <c>CausalMetrics</c> wire names; the <see cref="AccumulatorReader"/> path is
/// independent + opaque (caller-supplied metric names).</para>
/// </summary>
public sealed class CausalEvaluationContext
{
    /// <summary>
    /// Stateless deterministic <see cref="Random"/> stream — the caller
    /// seeds it from <c>(trigger-metric, entity-id, sim-tick)</c>.
    /// Behavior trees that need randomness MUST consume from <i>this</i>
    /// stream — consuming <c>Random.Shared</c> breaks replay determinism
    /// (ADR-0171 R4 motivation + ADR-0192).
    /// </summary>
    public Random Rng { get; }

    /// <summary>Simulation-clock instant in UTC (NOT wall-clock — ADR-0175 G3 reconciliation).</summary>
    public DateTime SimTimeUtc { get; }

    /// <summary>Active RailroadEra (ADR-0182). Behavior trees that need era-gating MUST consult this, not a numeric era id.</summary>
    public RailroadEra Era { get; }

    /// <summary>ADR-0175: reads the named cumulative accumulator (e.g. <c>"accumulators:revenue-to-date"</c>).</summary>
    public Func<string, decimal> AccumulatorReader { get; }

    /// <summary>ADR-0175: reads the accumulator's delta since the supplied prior sim-tick anchor.</summary>
    public Func<string, DateTime, decimal> AccumulatorDeltaReader { get; }

    /// <summary>ADR-0175: reads the rolling-window sample (trailing N ticks).</summary>
    public Func<string, int, decimal> RollingWindowReader { get; }

    /// <summary>ADR-0175: reads a percentile of the accumulator's recent population.</summary>
    public Func<string, decimal, decimal> AccumulatorPercentileReader { get; }

    /// <summary>ADR-0175: reads the bridge's current aggregate state value.</summary>
    public Func<BridgeKind, decimal> BridgeStateReader { get; }

    /// <summary>ADR-0175: reads the bridge's designated rollup metric over the supplied trailing window.</summary>
    public Func<BridgeKind, int, decimal> BridgeRollupReader { get; }

    /// <summary>
    /// Only the Random is required; every reader is optional. A missing reader is replaced by a
    /// lambda that returns zero, so nodes can call any reader without a null check, but "no data"
    /// and "value is zero" look the same to them.
    /// </summary>
    public CausalEvaluationContext(
        Random rng,
        DateTime simTimeUtc,
        RailroadEra era,
        Func<string, decimal>? accumulatorReader = null,
        Func<string, DateTime, decimal>? accumulatorDeltaReader = null,
        Func<string, int, decimal>? rollingWindowReader = null,
        Func<string, decimal, decimal>? accumulatorPercentileReader = null,
        Func<BridgeKind, decimal>? bridgeStateReader = null,
        Func<BridgeKind, int, decimal>? bridgeRollupReader = null)
    {
        // A null Random is rejected here rather than being replaced by a fresh one. A fresh
        // instance would give an unseeded stream and break replay of the evaluation.
        Rng = rng ?? throw new ArgumentNullException(nameof(rng),
            "CausalEvaluationContext requires a deterministic Random (ADR-0192) — never Random.Shared. Use SeededRng(...).");
        SimTimeUtc = simTimeUtc;
        Era = era;
        // The default readers ignore their arguments and return decimal.Zero. A metric name that
        // no host has wired therefore reads as 0, not as an error.
        AccumulatorReader = accumulatorReader ?? (_ => decimal.Zero);
        AccumulatorDeltaReader = accumulatorDeltaReader ?? ((_, _) => decimal.Zero);
        RollingWindowReader = rollingWindowReader ?? ((_, _) => decimal.Zero);
        AccumulatorPercentileReader = accumulatorPercentileReader ?? ((_, _) => decimal.Zero);
        BridgeStateReader = bridgeStateReader ?? (_ => decimal.Zero);
        BridgeRollupReader = bridgeRollupReader ?? ((_, _) => decimal.Zero);
    }

    /// <summary>
    /// Build a deterministic <see cref="Random"/> from a (key-parts) tuple
    /// hashed to an int32 seed. Convenience for the per-evaluation
    /// construction; tests + standalone callers can use this directly.
    /// </summary>
    public static Random SeededRng(params string[] keyParts)
    {
        // The parts are joined with '|' before hashing, so the same parts in the same order always
        // give the same seed. Note that ("a|b") and ("a", "b") produce the same key. A null array
        // is treated as an empty key.
        var key = string.Join('|', keyParts ?? Array.Empty<string>());
        // SHA-256 is used only to spread the key evenly into a seed. string.GetHashCode is
        // randomized per process, so it could not be used for a seed that must repeat across runs.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The first four hash bytes are read as an Int32 in the machine's native byte order. A
        // different endianness would give a different seed for the same key.
        return new Random(BitConverter.ToInt32(bytes.AsSpan(0, 4)));
    }
}
