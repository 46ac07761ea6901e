using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Bench snapshot of the physical hardware: running host processes and the LocoNet throttles they drive.
/// Bridges the desktop app to the currently-running engine host via its control API.
/// </summary>
public interface IHardwareTelemetryService
{
    /// <summary>
    /// Each call returns a fresh snapshot. Call again to refresh the health view.
    /// </summary>
    Task<HostHealthView> GetHealthAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Throttles as reported by the running host at the time of the call.
    /// </summary>
    Task<IReadOnlyList<ThrottleStateView>> GetThrottlesAsync(CancellationToken cancellationToken = default);
}
