using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// LocoNet throttle assignment on the running engine host (the shell's RPP sessions). Backed by the host's control
/// API at <c>/v1/throttle</c> (never <c>/api/</c>) and its DCC encoder. Throttles the host doesn't manage are shown
/// read-only — <c>ManagedPort == null</c>, with <c>CanAssign == false</c>.
/// </summary>
public interface IThrottleService
{
    /// <summary>
    /// Snapshot of the board. Refresh it after assigning to confirm the port.
    /// </summary>
    Task<ThrottleAssignmentBoardView> GetBoardAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Assign a locomotive via the engine host's <c>POST /v1/throttle/assign</c>. The host's reply does not
    /// confirm the chosen port until the (async) ops-mode switch completes, so success is confirmed by refreshing
    /// the snapshot; the resulting <see cref="AssignThrottleResultView"/> reflects what was requested.
    /// </summary>
    Task<AssignThrottleResultView> AssignAsync(AssignThrottleRequest request, CancellationToken cancellationToken = default);

    /// <summary>Release a locomotive's assignment via the engine host's <c>POST /v1/throttle/{addr}/release</c>.</summary>
    Task<bool> ReleaseAsync(int virtualAddress, CancellationToken cancellationToken = default);
}
