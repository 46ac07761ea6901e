/*
 * Computes signal aspects and writes them into the layout state, either for every placed signal or
 * for the signals protecting changed blocks plus every signal behind them. Each signal is matched
 * to a calculator by its system code, ignoring case; a signal whose system has no calculator is
 * set to a stop result with the reason stated. When a signal's next signal is in the same set,
 * that next signal is computed and stored first, so the state holds its new aspect before the
 * signal behind it is calculated.
 */
using NorraTia.Application.Services.Signaling;
using NorraTia.Domain.RailCommand.Safety;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Context build → calculate (by the placement's system code) → store the aspect in the state.
/// A signal's aspect depends on its next signal's, so signals are computed next-first, and a
/// change recomputes every signal behind it.
/// </summary>
public sealed class SignalAspectPipeline : ISignalAspectPipeline
{
    private readonly ISignalCalculationContextBuilder _contextBuilder;
    private readonly IReadOnlyDictionary<string, ISignalAspectCalculator> _calculators;

    public SignalAspectPipeline(ISignalCalculationContextBuilder contextBuilder, IEnumerable<ISignalAspectCalculator> calculators)
    {
        _contextBuilder = contextBuilder;
        // When several calculators share a system code, ignoring case, only the first one
        // registered is kept, so duplicates do not throw.
        _calculators = calculators
            .GroupBy(c => c.SystemCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    public void RecomputeAll(LayoutState state, LayoutTopology topology) =>
        Recompute(state, topology, topology.SignalPlacements.Keys.ToHashSet());

    public void RecomputeAffected(LayoutState state, LayoutTopology topology, ISet<Guid> affectedBlockIds)
    {
        var signals = topology.SignalPlacements.Values
            .Where(p => affectedBlockIds.Contains(p.ProtectedBlockId))
            .Select(p => p.SignalId)
            .ToHashSet();
        // Every signal whose chain of next signals reaches an affected one changes with it.
        bool added;
        // The set only grows and is bounded by the placements, so the loop ends. Example: chain
        // A→B→C with only C affected; one pass adds B, and A in the same pass if A is visited
        // after B, else in the next; a final pass adds nothing and stops the loop.
        do
        {
            added = false;
            foreach (var p in topology.SignalPlacements.Values)
                if (p.NextSignalId is { } next && signals.Contains(next) && signals.Add(p.SignalId))
                    added = true;
        } while (added);
        Recompute(state, topology, signals);
    }

    private void Recompute(LayoutState state, LayoutTopology topology, HashSet<Guid> signals)
    {
        var done = new HashSet<Guid>();
        // done is shared across the whole loop so each signal is computed once; visiting is fresh
        // for each starting signal and only guards against cycles.
        foreach (var id in signals)
            Compute(id, state, topology, signals, done, new HashSet<Guid>());
    }

    private void Compute(Guid signalId, LayoutState state, LayoutTopology topology, HashSet<Guid> signals, HashSet<Guid> done, HashSet<Guid> visiting)
    {
        // A signal already on the current chain returns at once, so a cycle of next signals cannot
        // recurse forever; ids with no placement are skipped.
        if (done.Contains(signalId) || !visiting.Add(signalId) || !topology.SignalPlacements.TryGetValue(signalId, out var placement))
            return;
        // A next signal outside the set is not recomputed; whatever aspect the state already holds
        // for it stays.
        if (placement.NextSignalId is { } next && signals.Contains(next))
            Compute(next, state, topology, signals, done, visiting);

        var context = _contextBuilder.Build(placement, state, topology);
        var result = _calculators.TryGetValue(placement.SystemCode, out var calculator)
            ? calculator.Calculate(context)
            : Signaling.SignalCalculationResult.Stop($"No calculator for signaling system '{placement.SystemCode}'");
        // A maximum speed of zero is passed as the stop flag, so a calculator signals stop through
        // its speed.
        state.SetSignalState(signalId, SignalState.FromSnapshot(
            result.AspectCode, result.AspectName, result.MaxSpeedMph, result.MaxSpeedMph == 0,
            placement.IsAbsolute, placement.SystemCode, result.RuleReference, result.Reason));
        done.Add(signalId);
    }
}
