/*
 * Builds a switchlist for a train in three steps: it validates the command, resolves the caller's
 * organization from the current user service, and passes every command field plus that
 * organization ID to the switchlist generator service as a GenerateSwitchlistRequest. Only the
 * layout ID, the train symbol and the organization ID are checked; the other fields go to the
 * service as given. The service's Success flag chooses between a failure Result and a success
 * Result wrapping the returned object. Any exception is logged with the train symbol and converted
 * to a failure.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Handles the command to generate a switchlist for a train
/// </summary>
public class GenerateSwitchlistCommandHandler : ICommandHandler<GenerateSwitchlistCommand, Result<SwitchlistGenerationResult>>
{
    private readonly ISwitchlistGeneratorService _switchlistService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GenerateSwitchlistCommandHandler> _logger;

    public GenerateSwitchlistCommandHandler(
        ISwitchlistGeneratorService switchlistService,
        ICurrentUserService currentUserService,
        ILogger<GenerateSwitchlistCommandHandler> logger)
    {
        _switchlistService = switchlistService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task<Result<SwitchlistGenerationResult>> HandleAsync(GenerateSwitchlistCommand command, System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            if (command.LayoutId == Guid.Empty)
            {
                return Result<SwitchlistGenerationResult>.Failure("Layout ID is required");
            }

            // IsNullOrWhiteSpace rejects a null symbol, an empty one, or one made only of spaces
            // such as "  "; the command's default of string.Empty fails here.
            if (string.IsNullOrWhiteSpace(command.TrainSymbol))
            {
                return Result<SwitchlistGenerationResult>.Failure("Train symbol is required");
            }

            // The organization ID is not a command field; it is taken from the current user, and
            // an empty value ends the request before the service is called.
            var organizationId = _currentUserService.OrganizationId;
            if (organizationId == Guid.Empty)
            {
                return Result<SwitchlistGenerationResult>.Failure("Organization context required");
            }

            var request = new GenerateSwitchlistRequest
            {
                OrganizationId = organizationId,
                OpsSessionId = command.OpsSessionId,
                LayoutId = command.LayoutId,
                TrainSymbol = command.TrainSymbol,
                TrainName = command.TrainName,
                TrainType = command.TrainType,
                OriginLocation = command.OriginLocation,
                TerminatingLocation = command.TerminatingLocation,
                ScheduledDeparture = command.ScheduledDeparture,
                MaxMoves = command.MaxMoves,
                DifficultyLevel = command.DifficultyLevel,
                Era = command.Era,
                SpecificIndustryIds = command.SpecificIndustryIds
            };

            var result = await _switchlistService.GenerateSwitchlistAsync(request, cancellationToken);

            if (!result.Success)
            {
                return Result<SwitchlistGenerationResult>.Failure(result.ErrorMessage ?? "Failed to generate switchlist");
            }

            // The logged symbol and move count come from the service's result, not from the
            // command.
            _logger.LogInformation(
                "Generated switchlist {TrainSymbol} with {MoveCount} moves by user {UserId}",
                result.TrainSymbol,
                result.TotalMoves,
                _currentUserService.UserId);

            return Result<SwitchlistGenerationResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating switchlist {TrainSymbol}", command.TrainSymbol);
            return Result<SwitchlistGenerationResult>.Failure($"Failed to generate switchlist: {ex.Message}");
        }
    }
}
