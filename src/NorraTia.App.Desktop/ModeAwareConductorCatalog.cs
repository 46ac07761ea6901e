using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Operational scope (spec p.74). When the briefcase has mounted the shadow snapshot the user is
/// editorial-only, so switchlist/crew/train reads resolve against the on-disk snapshot; otherwise they
/// flow to the live catalog. Resolved per call (not captured at singleton construction), because the
/// operating mode changes at runtime.
/// </summary>
internal sealed class ModeAwareConductorCatalog : IConductorCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly IConductorCatalog _online;
    private readonly IConductorCatalog _offline;

    /// <summary>
    /// Both catalogs are held for the object's lifetime; only the choice between them changes with
    /// the briefcase state.
    /// </summary>
    public ModeAwareConductorCatalog(IBriefcaseContext briefcase, IConductorCatalog online, IConductorCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// Read on every access, not cached, so a mount or unmount between two calls switches the
    /// source of the second call. Two calls in one view can therefore mix snapshot and live data if
    /// the mode changes between them.
    /// </summary>
    private IConductorCatalog Active => _briefcase.IsMounted ? _offline : _online;

    /// <summary>
    /// The task is returned as is, with no await, so the choice is made when the call starts, not
    /// when it completes.
    /// </summary>
    public Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default)
        => Active.ListLayoutsAsync(cancellationToken);

    public Task<IReadOnlyList<OperatorTrain>> ListTrainsAsync(Guid layoutId, CancellationToken cancellationToken = default)
        => Active.ListTrainsAsync(layoutId, cancellationToken);

    public Task<IReadOnlyList<ConductorProcedureStep>> GetProcedureStackAsync(Guid trainId, CancellationToken cancellationToken = default)
        => Active.GetProcedureStackAsync(trainId, cancellationToken);

    public Task<IReadOnlyList<ConductorSwitchlistCard>> GetSwitchlistAsync(Guid trainId, CancellationToken cancellationToken = default)
        => Active.GetSwitchlistAsync(trainId, cancellationToken);

    public Task<ConductorTrainSummary> GetTrainSummaryAsync(Guid trainId, CancellationToken cancellationToken = default)
        => Active.GetTrainSummaryAsync(trainId, cancellationToken);

    public Task<ConductorCarDetail> GetCarDetailAsync(Guid rollingStockId, CancellationToken cancellationToken = default)
        => Active.GetCarDetailAsync(rollingStockId, cancellationToken);
}
