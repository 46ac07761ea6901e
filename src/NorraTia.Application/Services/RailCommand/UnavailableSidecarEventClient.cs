using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The fail-closed event seam: yields no events until the NIT-CQ-1.2
/// track/event stepping authority (rev4) lands. Reads do not affect operational truth, so the
/// fail-closed disposition here is simply "no bounded events available".
/// </summary>
public sealed class UnavailableSidecarEventClient : ISidecarEventClient
{
    /// <summary>
    /// Returning null means no batch at all, not an empty batch; callers must handle null.
    /// </summary>
    public Task<SidecarEventBatch?> PollAsync(long since, int timeoutMs, CancellationToken cancellationToken = default) =>
        Task.FromResult<SidecarEventBatch?>(null);
}
