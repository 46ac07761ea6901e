/*
 * Builds a train through the train building service, using only the train, layout, organization
 * and build mode, and maps the service's answer into a command result. A service failure passes
 * its ErrorMessage straight through. Success copies car count, length, tonnage, block order and
 * warnings. Exceptions are logged and replaced by a fixed message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Operations;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Handler for build train command.
/// </summary>
public class BuildTrainCommandHandler : ICommandHandler<BuildTrainCommand, BuildTrainCommandResult>
{
    private readonly ITrainBuildingService _trainBuildingService;
    private readonly ILogger<BuildTrainCommandHandler> _logger;

    public BuildTrainCommandHandler(
        ITrainBuildingService trainBuildingService,
        ILogger<BuildTrainCommandHandler> logger)
    {
        _trainBuildingService = trainBuildingService;
        _logger = logger;
    }

    public async Task<BuildTrainCommandResult> HandleAsync(
        BuildTrainCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new BuildTrainRequest
            {
                TrainId = command.TrainId,
                LayoutId = command.LayoutId,
                OrganizationId = command.OrganizationId,
                BuildMode = command.BuildMode
            };

            var result = await _trainBuildingService.BuildTrainAsync(request, cancellationToken);

            // Failures reported by the service are returned without being logged here.
            if (!result.Success)
            {
                return new BuildTrainCommandResult
                {
                    Success = false,
                    ErrorMessage = result.ErrorMessage
                };
            }

            _logger.LogInformation(
                "BuildTrainCommand completed: {CarCount} cars, {Length:F0} ft, {Tonnage:F0} tons",
                result.Cars.Count, result.TotalLengthFeet, result.TotalTonnage);

            // CarCount comes from the size of the service's Cars list, and the car entries
            // themselves are dropped.
            return new BuildTrainCommandResult
            {
                Success = true,
                CarCount = result.Cars.Count,
                TotalLengthFeet = result.TotalLengthFeet,
                TotalTonnage = result.TotalTonnage,
                BlockOrder = result.BlockOrder,
                Warnings = result.Warnings
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error building train {TrainId}", command.TrainId);
            // The exception is kept only in the log. The counts stay zero and BlockOrder and
            // Warnings stay empty lists.
            return new BuildTrainCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while building the train"
            };
        }
    }
}
