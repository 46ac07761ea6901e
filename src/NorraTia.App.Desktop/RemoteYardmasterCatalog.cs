using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The Yardmaster view's <see cref="IYardmasterCatalog"/> when no embedded sidecar is wired.
/// Rather than fake rows, this returns the no-yard snapshot / null detail.
/// </summary>
internal sealed class RemoteYardmasterCatalog : IYardmasterCatalog
{
    /// <summary>
    /// Always the no-yard snapshot, whatever layout or yard is asked for.
    /// </summary>
    public Task<YardSnapshot> GetYardAsync(Guid layoutId, Guid? yardLocationId = null, CancellationToken cancellationToken = default)
        => Task.FromResult(YardSnapshot.NoYard());

    /// <summary>
    /// Always null, so callers must handle a missing track detail.
    /// </summary>
    public Task<YardTrackDetail?> GetTrackDetailAsync(Guid layoutId, Guid trackId, CancellationToken cancellationToken = default)
        => Task.FromResult<YardTrackDetail?>(null);
}
