namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Resolves the train a given rolling-stock identity currently belongs to, if any.
/// </summary>
public interface ITrainForRollingStockResolver
{
    /// <summary>
    /// Null means the rolling stock is not currently part of any train.
    /// </summary>
    Task<Guid?> ResolveTrainIdAsync(Guid organizationId, Guid rollingStockId, CancellationToken cancellationToken = default);
}
