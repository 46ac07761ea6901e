namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Outcome of a handoff resolution for one train arriving from an upstream block: either a
/// definite handoff to one tracked train (<see cref="TrainHandoffStatus.Handoff"/>), the
/// most-probable candidate from several trains (<see cref="TrainHandoffStatus.MostProbable"/>),
/// an ambiguous result (<see cref="TrainHandoffStatus.Ambiguous"/>), or no result at all
/// (<see cref="TrainHandoffStatus.Unknown"/>). Pure domain output.
/// </summary>
/// <param name="TrainId">The tracked train the consist was handed off to —
/// <see langword="null"/> for <see cref="Unknown"/> and <see cref="Ambiguous"/>.</param>
/// <param name="SourceBlockId">The upstream block the train was handed off from —
/// <see langword="null"/> for <see cref="Unknown"/> and <see cref="Ambiguous"/>.</param>
/// <param name="Status">Definite handoff, most-probable guess, ambiguous, or unknown.</param>
/// <param name="CrossCheckDisagreement">
/// Whether the previous occupant and the arriving train disagreed in the cross-check — evidence
/// the train may have split or coupled on the move. Advisory only: the handoff still happens.
/// Always <see langword="false"/> for <see cref="Unknown"/> and <see cref="Ambiguous"/>.
/// </param>
public sealed record TrainHandoffResult(
    Guid? TrainId,
    Guid? SourceBlockId,
    TrainHandoffStatus Status,
    bool CrossCheckDisagreement)
{
    /// <summary>No result — <paramref name="TrainId"/>/<paramref name="SourceBlockId"/> null.</summary>
    public static readonly TrainHandoffResult Unknown = new(null, null, TrainHandoffStatus.Unknown, false);

    /// <summary>No confident association — <paramref name="TrainId"/>/
    /// <paramref name="SourceBlockId"/> null.</summary>
    public static readonly TrainHandoffResult Ambiguous = new(null, null, TrainHandoffStatus.Ambiguous, false);

    /// <summary>Exactly one candidate — "Handoff" status.</summary>
    public static TrainHandoffResult Handoff(Guid trainId, Guid sourceBlockId, bool crossCheckDisagreement)
        => new(trainId, sourceBlockId, TrainHandoffStatus.Handoff, crossCheckDisagreement);

    /// <summary>Several candidates — "Most probable" status.</summary>
    public static TrainHandoffResult MostProbable(Guid trainId, Guid sourceBlockId, bool crossCheckDisagreement)
        => new(trainId, sourceBlockId, TrainHandoffStatus.MostProbable, crossCheckDisagreement);
}
