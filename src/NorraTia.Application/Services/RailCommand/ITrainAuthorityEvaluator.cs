using NorraTia.Application.Interfaces;
using NorraTia.Domain.RailCommand.Trains;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Given an ordered sequence of precomputed route nodes, checks each block for
/// authority for a train. Does not perform pathfinding itself.
/// </summary>
public interface ITrainAuthorityEvaluator
{
    /// <summary>
    /// The route path must already be ordered from start to finish, because this method checks
    /// blocks along that order and does no pathfinding.
    /// </summary>
    Task<TrainBlockAuthorityResult> EvaluateBlockPathAsync(
        Guid organizationId,
        Guid layoutId,
        Guid trainId,
        IReadOnlyList<Guid> routeNodePath,
        DerivedGraphSnapshot snapshot,
        CancellationToken cancellationToken = default);
}
