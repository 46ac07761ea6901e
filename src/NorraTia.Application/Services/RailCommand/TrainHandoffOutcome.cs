using NorraTia.Domain.RailCommand.Trains;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Result of running a (previously occupied, previously unidentified) block's train handoff
/// chain - having already resolved that it SHOULD have been carrying a train. Carries the
/// aggregate <see cref="TrainHandoffStatus"/> rung an operator-facing surface reads directly,
/// plus the inferred <see cref="InferredTrainId"/> (null for a no-inference or ambiguous
/// outcome), the source block a confident inference released (null otherwise), and whether an
/// occupancy-direction cross-check disagreed.
/// </summary>
public sealed record TrainHandoffOutcome(
    TrainHandoffStatus Status,
    Guid? InferredTrainId,
    Guid? ReleasedSourceBlockId,
    bool CrossCheckDisagreement)
{
    /// <summary>
    /// Shared no-inference result: unresolved status, no train, no released block and no
    /// cross-check disagreement, so callers can return it without building a new record.
    /// </summary>
    public static readonly TrainHandoffOutcome NoInference =
        new(TrainHandoffStatus.Unresolved, null, null, false);
}
