/*
 * Defines the command that starts an existing switchlist by ID and the handler that passes it to
 * the switchlist generator service. An empty ID is rejected before the service is called. If the
 * service reports failure, the handler returns a failure Result with the service's message or a
 * fixed fallback. On success it wraps the whole generation result and logs the start with the
 * current user's ID. Exceptions are logged and returned as failures rather than rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

public record StartSwitchlistCommand : ICommand<Result<SwitchlistGenerationResult>>
{
    public Guid SwitchlistId { get; init; }
}

public class StartSwitchlistCommandHandler : ICommandHandler<StartSwitchlistCommand, Result<SwitchlistGenerationResult>>
{
    private readonly ISwitchlistGeneratorService _switchlistService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<StartSwitchlistCommandHandler> _logger;

    public StartSwitchlistCommandHandler(
        ISwitchlistGeneratorService switchlistService,
        ICurrentUserService currentUserService,
        ILogger<StartSwitchlistCommandHandler> logger)
    {
        _switchlistService = switchlistService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<SwitchlistGenerationResult>> HandleAsync(StartSwitchlistCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            if (command.SwitchlistId == Guid.Empty)
            {
                return Result<SwitchlistGenerationResult>.Failure("Switchlist ID is required");
            }

            var result = await _switchlistService.StartSwitchlistAsync(command.SwitchlistId, cancellationToken).ConfigureAwait(false);

            // On failure the rest of the service result is dropped, so callers see only the
            // message.
            if (!result.Success)
            {
                return Result<SwitchlistGenerationResult>.Failure(result.ErrorMessage ?? "Failed to start switchlist");
            }

            _logger.LogInformation("Started switchlist {SwitchlistId} by user {UserId}",
                command.SwitchlistId, _currentUserService.UserId);

            return Result<SwitchlistGenerationResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting switchlist {SwitchlistId}", command.SwitchlistId);
            return Result<SwitchlistGenerationResult>.Failure("Failed to start switchlist: " + ex.Message);
        }
    }
}
