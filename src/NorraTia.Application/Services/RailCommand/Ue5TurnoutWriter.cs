using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.RailCommand.Turnouts;
using NorraTia.Application.Common.Behaviors;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The <b>real</b> UE5-physical <see cref="IUe5CommandWriter{TCommand,TResult}"/> for
/// <see cref="SetTurnoutPositionCommand"/>. Keyed by the command's NodeGuid (= the live
/// <c>rrce_node_id</c> ↔ <c>TurnoutIndex</c> — NO greenfield; the receipt is the shipped S2-B
/// <c>turnout_changed</c> event via the S2 read seam). No virtual-address resolution is needed for a
/// turnout (it is a network-wide node, not a per-loco address).
///
/// <para><b>AUTHORITY (Law 17/36 + Law 26/27).</b> The SwitchState enum is trusted (validated at the
/// bind/POST boundary); UE5 applies + derives the facing correction + logs. Ack not accepted ⇒
/// <b>BLOCK</b> (fail-closed) with a structured reason — the operator NEVER reads "confirmed" from an
/// ack (only from the later UE5-observed <c>turnout_changed</c>). Never silently no-ops. Submission is
/// async + NON-BLOCKING (Law 28/31): the UE5 physical mapping is confirmed by the follow-up read.</para>
/// </summary>
public sealed class Ue5TurnoutWriter : IUe5CommandWriter<SetTurnoutPositionCommand, SetTurnoutPositionResult>
{
    private readonly ISidecarCommandClient _commandClient;
    private readonly ILogger<Ue5TurnoutWriter> _logger;

    public Ue5TurnoutWriter(ISidecarCommandClient commandClient, ILogger<Ue5TurnoutWriter> logger)
    {
        _commandClient = commandClient;
        _logger = logger;
    }

    /// <summary>
    /// Turnouts need no address lookup; the NodeGuid goes to the client as is and next is never
    /// invoked.
    /// </summary>
    public async Task<SetTurnoutPositionResult> RouteAsync(
        SetTurnoutPositionCommand command,
        Common.Behaviors.RequestHandlerDelegate<SetTurnoutPositionResult> next,
        CancellationToken cancellationToken)
    {
        string wirePosition;
        try
        {
            // ToWire throws ArgumentOutOfRangeException for positions it cannot send; that is
            // turned into a Block instead of escaping to the caller.
            wirePosition = TurnoutPositionVocabulary.ToWire(command.Position);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Block(command, $"Physical turnout blocked: position {command.Position} is not a valid command target (Normal | Reverse only).");
        }

        var ack = await _commandClient.SendTurnoutAsync(command.NodeGuid, wirePosition, cancellationToken)
            .ConfigureAwait(false);
        if (!ack.Accepted)
            return Block(command, $"Physical turnout blocked by UE5 (node {command.NodeGuid:D}): {ack.Reason ?? "not_accepted"}.");

        _logger.LogInformation(
            "[Ue5TurnoutWriter] Turnout SUBMITTED to UE5: node {NodeGuid} → {WirePosition} ({State}) (ack accepted; enforcement flows async via the S2 read seam).",
            command.NodeGuid, wirePosition, TurnoutPositionVocabulary.ToTurnoutState(command.Position));

        // Confirmed is NEVER asserted here — only UE5's later OBSERVED turnout_changed sets it.
        return new SetTurnoutPositionResult { Success = true, NodeGuid = command.NodeGuid, RequestedPosition = command.Position };
    }

    /// <summary>
    /// NodeGuid is copied onto the factory result as well, so callers can correlate every blocked
    /// result with its node whichever path built it.
    /// </summary>
    private SetTurnoutPositionResult Block(SetTurnoutPositionCommand command, string reason)
    {
        _logger.LogWarning("[Ue5TurnoutWriter] BLOCK: {Reason}", reason);
        // Failure-backdrop seam shared with SetTurnoutPositionHandler: success=false + Reason.
        var result = RuntimeAuthorityResultFactory.TryCreateBlockedResult<SetTurnoutPositionResult>(reason);
        if (result is not null) result.NodeGuid = command.NodeGuid;
        return result ?? new SetTurnoutPositionResult { Success = false, ErrorMessage = reason, NodeGuid = command.NodeGuid };
    }
}
