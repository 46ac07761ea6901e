using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Triggers;

/// <summary>
/// Resolves CausalRule candidates for a given TriggerSignal, per TriggerKind (spec §3.5).
/// </summary>
public interface ITriggerHandler
{
    /// <summary>
    /// The kind this handler serves; each implementation queries only active rules of this kind.
    /// </summary>
    TriggerKind Kind { get; }

    /// <summary>
    /// Returns the active rules whose trigger spec matches the signal, or an empty list; never null
    /// in the shown implementations.
    /// </summary>
    Task<IReadOnlyList<CausalRule>> ResolveCandidatesAsync(TriggerSignal signal, CancellationToken ct = default);
}
