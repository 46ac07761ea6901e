using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Shared virtual-address resolution seam for the gateway-backed UE5 writers.
/// Both <see cref="Ue5ThrottleWriter"/> and <see cref="Ue5FunctionWriter"/> bind a rolling stock's controlled
/// train (the §3.2 ECoS <c>s</c> address workspace — the ECoS facade never sees internal
/// <c>RollingStockId</c>, deliberately) then resolve the UE5 virtual address. The AUTHORITATIVE source is
/// the shipped S2-A assignment board (<see cref="IVirtualAddressCache"/> over
/// <see cref="ISidecarAssignmentBoardSource"/>) — never a guess, never a global default.
/// </summary>
public static class Ue5WriterAddressing
{
    /// <summary>
    /// Resolves the rolling stock's controlled train id, then its UE5 virtual address via the cached
    /// assignment board. Returns <c>null</c> when the binding is absent (unbound rolling stock / empty train
    /// id) or the UE5 virtual address is unresolvable/stale/ambiguous/cold (deterministic, reasoned).
    /// </summary>
    public static async Task<VirtualAddressBinding?> ResolveBindingAsync(
        ITrainForRollingStockResolver trainResolver,
        IVirtualAddressCache addressCache,
        Guid organizationId,
        Guid rollingStockId,
        CancellationToken cancellationToken)
    {
        // The train id is resolved first so the address cache is only queried by train id, never
        // by rolling stock id.
        var trainId = await trainResolver.ResolveTrainIdAsync(organizationId, rollingStockId, cancellationToken)
            .ConfigureAwait(false);
        // A null or Guid.Empty train id returns null without touching the cache, so an unbound
        // rolling stock never triggers a board re-poll.
        if (trainId is null || trainId == Guid.Empty)
            return null;

        return await addressCache.ResolveAsync(trainId.Value, cancellationToken).ConfigureAwait(false);
    }
}
