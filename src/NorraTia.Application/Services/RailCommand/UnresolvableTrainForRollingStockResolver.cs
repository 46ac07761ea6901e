namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Test seam for <see cref="ITrainForRollingStockResolver"/>: resolves nothing, modelling a
/// rolling stock with no active assigned train, so the "no train resolvable" path is
/// exercised deterministically.
/// </summary>
public sealed class UnresolvableTrainForRollingStockResolver : ITrainForRollingStockResolver
{
    /// <summary>
    /// Always completes synchronously with null, so callers take their no-train path on every
    /// rolling stock without awaiting real work.
    /// </summary>
    public Task<Guid?> ResolveTrainIdAsync(Guid organizationId, Guid rollingStockId, CancellationToken cancellationToken = default)
        => Task.FromResult<Guid?>(null);
}
