namespace NorraTia.Application.Interfaces;

/// <summary>
/// Selects a stable, non-elapsed "today" for a simulation run by searching
/// forward from a corpus slice's start date for the first date that (a) each
/// month-hash provider has no <c>AccessState.Elapsed</c> entry for, (b) each
/// month-hash provider does have a fixture entry for, (c) each weather provider
/// has a fixture entry for, and (d) no era entry has an <c>AccessState.Future</c>
/// entry for — i.e. the simulated day is actually reachable under the platform's
/// own temporal access rules.
///
/// Injectability is deliberate: the selector is era-agnostic and provider-agnostic.
/// All knowledge of what to poll lives in the Seed layer's CycleSeedConfiguration;
/// this service just executes the loop.
///
/// Three methods:
/// - <see cref="GenerateAlternateCycleAsync"/> returns a whole cycle's worth of
///   alternate dates (one per simulated day), each searched forward from a tentative
///   <c>sliceStart + i</c> and rejected if it collides with an already-selected date.
/// - <see cref="SelectAlternateDateAsync"/> searches a single starting date forward
///   for one alternate day — used when a gate fails at runtime and the engine needs
///   a one-shot replacement.
/// - <see cref="GetCandidateDatesAsync"/> lists several alternate dates within a slice.
/// </summary>
public interface ICycleDateSelector
{
    /// <summary>
    /// Generate a full cycle of alternate (elapsed-free, gate-passing) dates for a
    /// specific target cycle year.
    /// </summary>
    Task<CycleDateSelectionResult> GenerateAlternateCycleAsync(
        string eraCode, int targetCycleYear, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search forward from <paramref name="sliceStart"/> for one non-elapsed alternate
    /// date that also passes the fixture-existence and era-anchor gates.
    /// </summary>
    Task<AlternateDateCandidate> SelectAlternateDateAsync(
        string eraCode,
        int episodeNumber,
        DateTime sliceStart,
        DateTime sliceEnd,
        IReadOnlyList<DateTime> excludeDates = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Return up to <paramref name="maxCandidates"/> non-elapsed alternate dates
    /// between <paramref name="sliceStart"/> and <paramref name="sliceEnd"/>,
    /// skipping any date in <paramref name="excludeDates"/>.
    /// </summary>
    Task<IReadOnlyList<AlternateDateCandidate>> GetCandidateDatesAsync(
        string eraCode, DateTime sliceStart, DateTime sliceEnd, int maxCandidates = 10,
        IReadOnlyList<DateTime> excludeDates = null,
        CancellationToken cancellationToken = default);
}
