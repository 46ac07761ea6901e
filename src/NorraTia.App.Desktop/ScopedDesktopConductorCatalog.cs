/*
 * Lets a long-lived consumer call the conductor catalog by opening a new DI scope for each call,
 * resolving DesktopConductorCatalog inside it and disposing the scope once the call finishes. No
 * state carries between calls apart from the scope factory, so each operation sees only what its
 * own scope provides.
 */
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Singleton adapter over the scoped <see cref="DesktopConductorCatalog"/>: resolves a child scope per
/// call so the Conductor VM can depend on the DI-friendly <see cref="IConductorCatalog"/>.
/// </summary>
internal sealed class ScopedDesktopConductorCatalog : IConductorCatalog
{
    /// <summary>
    /// The only dependency held; the catalog itself is never stored, which keeps scoped services
    /// out of this instance.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopConductorCatalog(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    public async Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default)
    {
        // The method awaits before returning so the using declaration disposes the scope only
        // after the call completes; returning the Task unawaited would dispose the scope while the
        // catalog might still be using it.
        using var scope = _scopes.CreateScope();
        // GetRequiredService throws InvalidOperationException if DesktopConductorCatalog is not
        // registered, and that failure surfaces through the returned Task.
        return await scope.ServiceProvider.GetRequiredService<DesktopConductorCatalog>().ListLayoutsAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<OperatorTrain>> ListTrainsAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopConductorCatalog>().ListTrainsAsync(layoutId, cancellationToken);
    }

    public async Task<IReadOnlyList<ConductorProcedureStep>> GetProcedureStackAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopConductorCatalog>().GetProcedureStackAsync(trainId, cancellationToken);
    }

    public async Task<IReadOnlyList<ConductorSwitchlistCard>> GetSwitchlistAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopConductorCatalog>().GetSwitchlistAsync(trainId, cancellationToken);
    }

    public async Task<ConductorTrainSummary> GetTrainSummaryAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopConductorCatalog>().GetTrainSummaryAsync(trainId, cancellationToken);
    }

    public async Task<ConductorCarDetail> GetCarDetailAsync(Guid rollingStockId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopConductorCatalog>().GetCarDetailAsync(rollingStockId, cancellationToken);
    }
}
