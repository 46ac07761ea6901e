namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Result of resolving a rolling stock to its occupying Train, and to that Train's
/// <see cref="TrainIdentityResolutionStatus"/>.
/// </summary>
/// <param name="RollingStockId">The rolling stock resolved (on <see cref="TrainIdentityResolutionStatus.Resolved"/>
/// or <see cref="TrainIdentityResolutionStatus.Unassigned"/>).</param>
/// <param name="TrainId">The occupying Train, only on <see cref="TrainIdentityResolutionStatus.Resolved"/>.</param>
/// <param name="Status">The identity-resolution outcome.</param>
public sealed record TrainIdentityResolution(
    Guid? RollingStockId,
    Guid? TrainId,
    TrainIdentityResolutionStatus Status)
{
    /// <summary>
    /// Neither id is set for Unknown or Ambiguous, since no single rolling stock was settled on.
    /// </summary>
    public static readonly TrainIdentityResolution Unknown =
        new(null, null, TrainIdentityResolutionStatus.Unknown);

    public static readonly TrainIdentityResolution Ambiguous =
        new(null, null, TrainIdentityResolutionStatus.Ambiguous);

    /// <summary>
    /// Only the Resolved factory sets a train id; Unassigned below keeps the rolling stock but
    /// leaves the train null. Prefer these factories over the constructor so each status carries
    /// exactly its ids.
    /// </summary>
    public static TrainIdentityResolution Resolved(Guid rollingStockId, Guid trainId) =>
        new(rollingStockId, trainId, TrainIdentityResolutionStatus.Resolved);

    public static TrainIdentityResolution Unassigned(Guid rollingStockId) =>
        new(rollingStockId, null, TrainIdentityResolutionStatus.Unassigned);
}
