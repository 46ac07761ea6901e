using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The shell's <see cref="ICtcPanelCatalog"/>. When a briefcase is mounted the
/// local catalog is used; otherwise the online one.
///
/// Mode is decided per call from <see cref="IBriefcaseContext.IsMounted"/>.
/// </summary>
internal sealed class ModeAwareCtcPanelCatalog : ICtcPanelCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly ICtcPanelCatalog _online;
    private readonly ICtcPanelCatalog _offline;

    public ModeAwareCtcPanelCatalog(
        IBriefcaseContext briefcase,
        ICtcPanelCatalog online,
        ICtcPanelCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// Evaluated on every call, so mounting or unmounting a briefcase switches catalogs without
    /// rebuilding this one.
    /// </summary>
    private ICtcPanelCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<CtcLiveState> GetLiveStateAsync(Guid layoutId, CancellationToken cancellationToken = default) =>
        Active.GetLiveStateAsync(layoutId, cancellationToken);

    public Task<CtcRouteResult> RequestRouteAsync(
        Guid layoutId,
        Guid entrySignalNodeId,
        Guid exitSignalNodeId,
        CancellationToken cancellationToken = default) =>
        Active.RequestRouteAsync(layoutId, entrySignalNodeId, exitSignalNodeId, cancellationToken);

    /// <summary>
    /// The subscription stays bound to whichever catalog was active at subscribe time; a later mode
    /// change doesn't move it.
    /// </summary>
    public IDisposable SubscribeLiveStateChanged(Action onChanged) => Active.SubscribeLiveStateChanged(onChanged);
}
