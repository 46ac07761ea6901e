using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;


/// <summary>
/// Desktop implementation of <see cref="NorraTia.App.Services.INodeCapabilityService"/>.
/// Reports no local node capability.
/// </summary>
internal sealed class DesktopNodeCapabilityService : INodeCapabilityService
{
    /// <summary>
    /// Null means this desktop has no local node capability, and callers must treat it that way.
    /// </summary>
    public Task<NodeCapabilityView?> GetLocalNodeCapabilityAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<NodeCapabilityView?>(null);
}
