/*
 * Sends a set-function command to the UE5 sidecar as a physical write. RouteAsync checks the
 * function number against the 0..28 range, resolves the rolling stock's virtual address binding,
 * and sends the command. An out-of-range number, a missing binding or a rejected acknowledgement
 * each becomes a blocked result through Block. An accepted acknowledgement yields a success
 * result.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Throttle;
using NorraTia.Application.Common.Behaviors;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

public sealed class Ue5FunctionWriter : IUe5CommandWriter<SetFunctionCommand, SetFunctionResult>
{
    public const int Ue5MaxFunction = 28;

    private readonly ITrainForRollingStockResolver _trainResolver;
    private readonly IVirtualAddressCache _addressCache;
    private readonly ISidecarCommandClient _commandClient;
    private readonly ILogger<Ue5FunctionWriter> _logger;

    public Ue5FunctionWriter(
        ITrainForRollingStockResolver trainResolver,
        IVirtualAddressCache addressCache,
        ISidecarCommandClient commandClient,
        ILogger<Ue5FunctionWriter> logger)
    {
        _trainResolver = trainResolver;
        _addressCache = addressCache;
        _commandClient = commandClient;
        _logger = logger;
    }

    public async Task<SetFunctionResult> RouteAsync(
        SetFunctionCommand command,
        RequestHandlerDelegate<SetFunctionResult> next,
        CancellationToken cancellationToken)
    {
        // F0 through F28 pass. F29, for example, is blocked here without resolving an address or
        // contacting the sidecar.
        if (command.FunctionNumber < 0 || command.FunctionNumber > Ue5MaxFunction)
        {
            return Block(command,
                $"Physical function blocked: F{command.FunctionNumber} is out of the UE5 inbound "
                + $"range (0..{Ue5MaxFunction}); F29..F68 has no UE5 endpoint (contract decision pending).");
        }

        var binding = await Ue5WriterAddressing.ResolveBindingAsync(
            _trainResolver, _addressCache,
            command.OrganizationId, command.RollingStockId, cancellationToken).ConfigureAwait(false);
        if (binding is null)
        {
            return Block(command,
                $"Physical function blocked: no UE5 virtual address bound for rolling stock "
                + $"{command.RollingStockId} (unassigned/cold/unbound/ambiguous assignment board).");
        }

        // The accepted acknowledgement is all that is awaited. Success is reported once the
        // sidecar accepts the command, not once the function state is observed.
        var ack = await _commandClient
            .SendFunctionAsync(binding.VirtualAddress, command.FunctionNumber, command.IsOn, cancellationToken)
            .ConfigureAwait(false);

        // A rejection that carries no reason is reported as not_accepted.
        if (!ack.Accepted)
        {
            return Block(command,
                $"Physical function blocked by UE5 (vaddr {binding.VirtualAddress}): {ack.Reason ?? "not_accepted"}.");
        }

        _logger.LogInformation(
            "[Ue5FunctionWriter] Function SUBMITTED to UE5: vaddr {Vaddr} F{Function} on {On} (ack accepted; enforcement flows async via the S2 read seam).",
            binding.VirtualAddress, command.FunctionNumber, command.IsOn);

        return new SetFunctionResult
        {
            Success = true,
            FunctionNumber = command.FunctionNumber,
            IsOn = command.IsOn,
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Logs the reason as a warning and prefers the blocked result built by
    /// RuntimeAuthorityResultFactory, stamping the function number onto it. When the factory
    /// returns null, it builds a failed SetFunctionResult that carries the reason as ErrorMessage.
    /// </summary>
    private SetFunctionResult Block(SetFunctionCommand command, string reason)
    {
        _logger.LogWarning("[Ue5FunctionWriter] BLOCK: {Reason}", reason);

        var result = RuntimeAuthorityResultFactory.TryCreateBlockedResult<SetFunctionResult>(reason);
        if (result is not null)
        {
            result.FunctionNumber = command.FunctionNumber;
            return result;
        }

        return new SetFunctionResult
        {
            Success = false,
            ErrorMessage = reason,
            FunctionNumber = command.FunctionNumber,
            Timestamp = DateTime.UtcNow
        };
    }
}
