using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Throttle;
using NorraTia.Application.Common.Behaviors;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The <b>real</b> UE5-physical <see cref="IUe5CommandWriter{TCommand,TResult}"/> for
/// <see cref="SetThrottleCommand"/>. Resolves the target's UE5 virtual address from the shipped
/// S2-A <b>assignment board</b> ONLY (<see cref="IVirtualAddressCache"/>: rollingStockId →
/// trainId → §3.2 ECoS <c>s</c> id; <c>UnboundBy=="unassigned"</c> = cold = unresolvable)
/// and submits under C5 single-writer via <see cref="ISidecarCommandClient.SendThrottleAsync"/>. The
/// NIT-CQ-1.2 wallclock-bound throttle history and the momentum solver are untouched — this is the
/// PHYSICAL half only; UE5's physical applied-state flows back ASYNC through the S2 seam
/// (<see cref="Interfaces.ISidecarEventClient"/>), never blocking this path (Law 28/31).
///
/// <para><b>AUTHORITY (Law 17/36 + Law 26/27).</b> Unresolvable / stale (&gt;30 s) snapshot / ambiguous /
/// ack NOT accepted / sidecar unreachable ⇒ <b>BLOCK</b> with a structured reason (never a silent
/// virtual-address guess, never a fabricated "confirmed" — the set is confirmed ONLY by UE5's later
/// OBSERVED <c>throttle_changed</c> event).</para>
/// </summary>
public sealed class Ue5ThrottleWriter : IUe5CommandWriter<SetThrottleCommand, SetThrottleResult>
{
    private readonly ITrainForRollingStockResolver _trainResolver;
    private readonly IVirtualAddressCache _addressCache;
    private readonly ISidecarCommandClient _commandClient;
    private readonly ILogger<Ue5ThrottleWriter> _logger;

    public Ue5ThrottleWriter(
        ITrainForRollingStockResolver trainResolver,
        IVirtualAddressCache addressCache,
        ISidecarCommandClient commandClient,
        ILogger<Ue5ThrottleWriter> logger)
    {
        _trainResolver = trainResolver;
        _addressCache = addressCache;
        _commandClient = commandClient;
        _logger = logger;
    }

    /// <summary>
    /// The next delegate is never invoked, so this writer terminates the pipeline for throttle
    /// commands; every exit is either a Block result or a submitted-but-unconfirmed success.
    /// </summary>
    public async Task<SetThrottleResult> RouteAsync(
        SetThrottleCommand command,
        Common.Behaviors.RequestHandlerDelegate<SetThrottleResult> next,
        CancellationToken cancellationToken)
    {
        // AUTHORITY: ASSIGNMENT BOARD ONLY — never a cached guess, never a global default.
        var binding = await Ue5WriterAddressing
            .ResolveBindingAsync(_trainResolver, _addressCache, command.OrganizationId, command.RollingStockId, cancellationToken)
            .ConfigureAwait(false);
        // A null binding covers an unknown train, an empty train id, a stale or never-read board
        // and a train bound more than once; all of them block rather than fall back to any default
        // address.
        if (binding is null)
            return Block($"Physical throttle blocked: no UE5 virtual address bound for rolling stock {command.RollingStockId} (unassigned/cold/unbound/ambiguous assignment board).");

        // Speed is clamped into 0..128 before sending, so 200 goes out as 128 and -5 as 0;
        // out-of-range input is corrected, not blocked.
        var speedStep = Math.Clamp(command.Speed, 0, 128);
        // Any direction other than "Reverse" (case-insensitive), including null or an empty
        // string, is sent as forward.
        var forward = !string.Equals(command.Direction, "Reverse", StringComparison.OrdinalIgnoreCase);

        var ack = await _commandClient.SendThrottleAsync(binding.VirtualAddress, speedStep, forward, cancellationToken)
            .ConfigureAwait(false);
        if (!ack.Accepted)
            return Block($"Physical throttle blocked by UE5 (vaddr {binding.VirtualAddress}): {ack.Reason ?? "not_accepted"}.");

        _logger.LogInformation(
            "[Ue5ThrottleWriter] Throttle SUBMITTED to UE5: vaddr {Vaddr} speed {Speed} forward {Forward} (ack accepted; enforcement flows async via the S2 read seam).",
            binding.VirtualAddress, speedStep, forward);

        // Confirmed is NEVER asserted here — only UE5's later OBSERVED throttle_changed sets it.
        return new SetThrottleResult { Success = true, Timestamp = DateTime.UtcNow };
    }

    /// <summary>
    /// Logs the reason at warning level, then prefers the shared blocked-result factory; the local
    /// result with Success false is built only when the factory returns null.
    /// </summary>
    private SetThrottleResult Block(string reason)
    {
        _logger.LogWarning("[Ue5ThrottleWriter] BLOCK: {Reason}", reason);
        // Failure-backdrop seam shared with SetThrottleHandler: success=false + Timestamp + Reason.
        return RuntimeAuthorityResultFactory.TryCreateBlockedResult<SetThrottleResult>(reason)
            ?? new SetThrottleResult { Success = false, ErrorMessage = reason, Timestamp = DateTime.UtcNow };
    }
}
