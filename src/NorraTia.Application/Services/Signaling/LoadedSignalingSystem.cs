using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// A signaling system's aspects and progression rules loaded once from the database, keyed for
/// the per-frame lookups of <see cref="DataDrivenSignalAspectCalculator"/>.
/// </summary>
public sealed class LoadedSignalingSystem
{
    public required string Code { get; init; }
    public required IReadOnlyDictionary<string, PrototypeSignalAspect> AspectsByCode { get; init; }
    public required IReadOnlyList<ProgressionMatch> Progressions { get; init; }

    /// <summary>
    /// A progression rule with its aspects reduced to codes.
    /// </summary>
    public sealed record ProgressionMatch(
        string NextAspectCode, string ResultingAspectCode, bool IsDivergingRoute,
        string? DivergingSpeedClass, int? MinNumberOfHeads);

    public static LoadedSignalingSystem FromEntities(SignalingSystem system)
    {
        var aspects = system.Aspects.ToDictionary(a => a.Id);
        return new LoadedSignalingSystem
        {
            Code = system.Code,
            AspectsByCode = system.Aspects.ToDictionary(a => a.Code, StringComparer.OrdinalIgnoreCase),
            Progressions = system.ProgressionRules
                .Where(r => aspects.ContainsKey(r.NextSignalAspectId) && aspects.ContainsKey(r.ResultingAspectId))
                .Select(r => new ProgressionMatch(
                    aspects[r.NextSignalAspectId].Code, aspects[r.ResultingAspectId].Code,
                    r.IsDivergingRoute, r.DivergingSpeedClass, r.MinNumberOfHeads))
                // The most specific rule (speed class, head count) is tried first.
                .OrderByDescending(p => (p.DivergingSpeedClass != null ? 2 : 0) + (p.MinNumberOfHeads != null ? 1 : 0))
                .ToList()
        };
    }

    /// <summary>
    /// The first progression rule for the next signal's aspect and this route; null when none applies.
    /// </summary>
    public ProgressionMatch? MatchProgression(SignalCalculationContext context) =>
        Progressions.FirstOrDefault(p =>
            string.Equals(p.NextAspectCode, context.NextSignalAspectCode, StringComparison.OrdinalIgnoreCase)
            && p.IsDivergingRoute == context.IsDivergingRoute
            && (p.DivergingSpeedClass == null || string.Equals(p.DivergingSpeedClass, context.DivergingSpeedClass, StringComparison.OrdinalIgnoreCase))
            && (p.MinNumberOfHeads == null || context.NumberOfHeads >= p.MinNumberOfHeads));
}
