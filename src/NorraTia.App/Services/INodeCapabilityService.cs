using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Read-only surface for the local node's capability.
/// </summary>
public interface INodeCapabilityService
{
    /// <summary>
    /// Reads the capability of this workstation's own node only.
    /// </summary>
    Task<NodeCapabilityView> GetLocalNodeCapabilityAsync(CancellationToken cancellationToken = default);
}
