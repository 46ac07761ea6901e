using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The only member is one long-poll call. Callers loop and feed the advanced cursor into the next
/// call.
/// </summary>
public interface ISidecarEventClient
{
    /// <summary>
    /// Long-poll the UE5 sidecar's /v1/events endpoint. Resolves when a matching
    /// event arrives (bounded by timeoutMs server-side) or on cancellation.
    /// <paramref name="since"/> is the cursor advanced from the previous poll.
    /// </summary>
    Task<SidecarEventBatch?> PollAsync(long since, int timeoutMs, CancellationToken cancellationToken = default);
}
