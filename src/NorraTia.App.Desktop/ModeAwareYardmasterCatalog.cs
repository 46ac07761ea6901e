using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Mode-dispatching <see cref="IYardmasterCatalog"/>: reads the online catalog while no
/// briefcase is mounted, and the offline catalog over the mounted local DB otherwise.
/// </summary>
internal sealed class ModeAwareYardmasterCatalog(
    IBriefcaseContext briefcase,
    IYardmasterCatalog online,
    IYardmasterCatalog offline) : IYardmasterCatalog
{
    /// <summary>
    /// Evaluated on every call, so mounting or unmounting the briefcase switches sources for the
    /// next request without rebuilding this object.
    /// </summary>
    private IYardmasterCatalog Active => briefcase.IsMounted ? offline : online;

    public Task<YardSnapshot> GetYardAsync(Guid layoutId, Guid? yardLocationId = null, CancellationToken cancellationToken = default)
        => Active.GetYardAsync(layoutId, yardLocationId, cancellationToken);

    public Task<YardTrackDetail?> GetTrackDetailAsync(Guid layoutId, Guid trackId, CancellationToken cancellationToken = default)
        => Active.GetTrackDetailAsync(layoutId, trackId, cancellationToken);
}
