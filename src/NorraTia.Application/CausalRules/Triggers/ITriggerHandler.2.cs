using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Triggers;

/// <summary>
/// Resolves the candidate causal rules for a trigger signal of a given kind.
/// </summary>
public interface ITriggerHandler
{
    /// <summary>
    /// One handler per trigger kind; the kind selects which handler resolves a signal.
    /// </summary>
    TriggerKind Kind { get; }

    /// <summary>
    /// May return an empty list when no rule matches the signal.
    /// </summary>
    Task<IReadOnlyList<CausalRule>> ResolveCandidatesAsync(TriggerSignal signal, CancellationToken ct = default);
}
