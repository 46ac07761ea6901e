using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// <see cref="ICtcPanelCatalog"/> for cloud mode. Live dispatch state is not
/// available here, so the panel surfaces an "unavailable" state and route
/// requests fail with an explanation.
/// </summary>
internal sealed class RemoteCtcPanelCatalog : ICtcPanelCatalog
{
    /// <summary>
    /// Ignores the layout id and always reports unavailable, with the reason shown to the operator.
    /// </summary>
    public Task<CtcLiveState> GetLiveStateAsync(Guid layoutId, CancellationToken cancellationToken = default) =>
        Task.FromResult(
            CtcLiveState.Unavailable("Live dispatch state is served by the local Tier-A engine; not available in cloud mode."));

    public Task<CtcRouteResult> RequestRouteAsync(
        Guid layoutId,
        Guid entrySignalNodeId,
        Guid exitSignalNodeId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(CtcRouteResult.Failed("Route-setting runs on the local Tier-A engine; not available in cloud mode."));

    /// <summary>
    /// There are no pushes in cloud mode, so subscribing attaches nothing.
    /// </summary>
    public IDisposable SubscribeLiveStateChanged(Action onChanged) => NoOpDisposable.Instance;
}
