/*
 * CTC panel access for one layout: read live state, subscribe to changes, and request an
 * entry-to-exit signal route.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

public interface ICtcPanelCatalog
{
    Task<CtcLiveState> GetLiveStateAsync(Guid layoutId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The callback takes no arguments, so callers re-read state with GetLiveStateAsync.
    /// </summary>
    IDisposable SubscribeLiveStateChanged(Action onChanged);
    Task<CtcRouteResult> RequestRouteAsync(Guid layoutId, Guid entrySignalNodeId, Guid exitSignalNodeId, CancellationToken cancellationToken = default);
}
