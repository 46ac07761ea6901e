/*
 * Marks one move on a switchlist as completed through the switchlist generator service, after
 * checking that both the switchlist ID and the move ID are set. The Success flag on the returned
 * SwitchlistGenerationResult picks the outcome. If it is false, the handler returns a failure
 * using the ErrorMessage or a default. If it is true, it returns a success Result wrapping that
 * same object. Exceptions are caught, logged with both IDs and returned as failures whose text
 * includes the exception message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Handles the command to complete a move on a switchlist
/// </summary>
public class CompleteSwitchlistMoveCommandHandler : ICommandHandler<CompleteSwitchlistMoveCommand, Result<SwitchlistGenerationResult>>
{
    private readonly ISwitchlistGeneratorService _switchlistService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CompleteSwitchlistMoveCommandHandler> _logger;

    public CompleteSwitchlistMoveCommandHandler(
        ISwitchlistGeneratorService switchlistService,
        ICurrentUserService currentUserService,
        ILogger<CompleteSwitchlistMoveCommandHandler> logger)
    {
        _switchlistService = switchlistService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task<Result<SwitchlistGenerationResult>> HandleAsync(CompleteSwitchlistMoveCommand command, System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            // The switchlist ID is checked before the move ID, so a command missing both reports
            // only the switchlist error.
            if (command.SwitchlistId == Guid.Empty)
            {
                return Result<SwitchlistGenerationResult>.Failure("Switchlist ID is required");
            }

            if (command.MoveId == Guid.Empty)
            {
                return Result<SwitchlistGenerationResult>.Failure("Move ID is required");
            }

            var result = await _switchlistService.CompleteMoveAsync(
                command.SwitchlistId,
                command.MoveId,
                cancellationToken);

            if (!result.Success)
            {
                return Result<SwitchlistGenerationResult>.Failure(result.ErrorMessage ?? "Failed to complete move");
            }

            // Only success writes this info entry; validation or service failures write no log,
            // while exceptions get the error entry below.
            _logger.LogInformation(
                "Completed move {MoveId} on switchlist {SwitchlistId} by user {UserId}",
                command.MoveId,
                command.SwitchlistId,
                _currentUserService.UserId);

            return Result<SwitchlistGenerationResult>.Success(result);
        }
        catch (Exception ex)
        {
            // The exception message is copied into the returned failure text as well as being
            // logged with the full exception.
            _logger.LogError(ex, "Error completing move {MoveId} on switchlist {SwitchlistId}", command.MoveId, command.SwitchlistId);
            return Result<SwitchlistGenerationResult>.Failure($"Failed to complete move: {ex.Message}");
        }
    }
}
