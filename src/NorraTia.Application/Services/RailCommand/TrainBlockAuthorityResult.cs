namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Result of a train-description authority check for entering a block. Permitted when the block
/// is not a checkpoint, or when the train presents the secured description the checkpoint
/// requires. On denial, <see cref="DeniedAtNodeId"/> is the node that denied and
/// <see cref="RequiredTrainDescriptionId"/> is the authority the crew must present.
/// </summary>
public sealed record TrainBlockAuthorityResult(
    bool Permitted,
    Guid? DeniedAtNodeId,
    Guid? RequiredTrainDescriptionId)
{
    /// <summary>
    /// Shared instance for every permitted entry; both ids stay null because no node denied and no
    /// authority is required.
    /// </summary>
    public static readonly TrainBlockAuthorityResult Permit = new(true, null, null);
}
