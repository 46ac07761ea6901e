/*
 * Runs each Trainmaster console call against a DesktopTrainmasterCatalog resolved from a fresh DI
 * scope, through one shared helper rather than a scope block per method. Every public member
 * builds a lambda that captures its arguments and hands it to InScopeAsync, which creates the
 * scope, invokes the lambda and disposes the scope once the awaited result arrives.
 */
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Singleton adapter over the scoped <see cref="DesktopTrainmasterCatalog"/> (mirrors the Conductor adapter).</summary>
internal sealed class ScopedDesktopTrainmasterCatalog : ITrainmasterCatalog
{
    /// <summary>
    /// The scope factory is the only field, so separate calls, even concurrent ones, each get their
    /// own scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopTrainmasterCatalog(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    /// <summary>
    /// The await sits inside the using scope, which keeps the resolved catalog alive until the Task
    /// from op completes; the public members can therefore return this Task directly without
    /// awaiting. If op throws or its Task faults, the scope is still disposed and the exception
    /// flows to the caller.
    /// </summary>
    private async Task<T> InScopeAsync<T>(Func<DesktopTrainmasterCatalog, Task<T>> op)
    {
        using var scope = _scopes.CreateScope();
        return await op(scope.ServiceProvider.GetRequiredService<DesktopTrainmasterCatalog>());
    }

    /// <summary>
    /// Each forwarding lambda captures the call's arguments and token; the catalog parameter c is
    /// the instance from that call's scope, never one held across calls.
    /// </summary>
    public Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.ListLayoutsAsync(cancellationToken));

    public Task<TrainmasterScorecard> GetScorecardAsync(Guid layoutId, string eraCode, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.GetScorecardAsync(layoutId, eraCode, cancellationToken));

    public Task<IReadOnlyList<OpenIncident>> GetOpenIncidentsAsync(Guid layoutId, string eraCode, string? territory, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.GetOpenIncidentsAsync(layoutId, eraCode, territory, cancellationToken));

    public Task<IReadOnlyList<HosRiskCrew>> GetHosRiskCrewsAsync(string eraCode, string? territory, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.GetHosRiskCrewsAsync(eraCode, territory, cancellationToken));

    public Task<IReadOnlyList<IncidentHistoryRow>> GetHistoryAsync(Guid layoutId, string? territory, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.GetHistoryAsync(layoutId, territory, cancellationToken));

    public Task<IReadOnlyList<IncidentThreshold>> GetThresholdsAsync(string eraCode, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.GetThresholdsAsync(eraCode, cancellationToken));

    public Task<IncidentDetail?> GetIncidentDetailAsync(string sourceKind, Guid sourceRefId, Guid layoutId, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.GetIncidentDetailAsync(sourceKind, sourceRefId, layoutId, cancellationToken));

    /// <summary>
    /// Writes get their own scope too, so an acknowledge followed by a resolve run in two separate
    /// scopes with nothing scoped shared between them.
    /// </summary>
    public Task<IncidentWriteResult> AcknowledgeAsync(Guid incidentId, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.AcknowledgeAsync(incidentId, cancellationToken));

    public Task<IncidentWriteResult> BeginResponseAsync(Guid incidentId, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.BeginResponseAsync(incidentId, cancellationToken));

    public Task<IncidentWriteResult> EscalateAsync(Guid incidentId, string escalatedToRole, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.EscalateAsync(incidentId, escalatedToRole, cancellationToken));

    public Task<IncidentWriteResult> ResolveAsync(Guid incidentId, string? resolution, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.ResolveAsync(incidentId, resolution, cancellationToken));

    public Task<IncidentWriteResult> PromoteAsync(Guid layoutId, string sourceKind, Guid sourceRefId, string category, string severity, string title, string? territory, string? description, CancellationToken cancellationToken = default)
        => InScopeAsync(c => c.PromoteAsync(layoutId, sourceKind, sourceRefId, category, severity, title, territory, description, cancellationToken));
}
