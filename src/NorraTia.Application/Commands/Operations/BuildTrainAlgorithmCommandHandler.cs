/*
 * Runs the block-aware train building algorithm for one train and flattens its outcome into a
 * command result. Each command field is copied one to one into a TrainBuildAlgorithmRequest, and
 * the algorithm's success-or-error return is checked. On success the car count, length, weight,
 * tonnage, block order, locomotive requirements and warnings are passed through. Exceptions are
 * logged and replaced by a generic failure.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Operations;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Handler for BuildTrainAlgorithmCommand - uses ITrainBuilderAlgorithm service.
/// </summary>
public class BuildTrainAlgorithmCommandHandler : ICommandHandler<BuildTrainAlgorithmCommand, BuildTrainAlgorithmCommandResult>
{
    private readonly ITrainBuilderAlgorithm _trainBuilderAlgorithm;
    private readonly ILogger<BuildTrainAlgorithmCommandHandler> _logger;

    public BuildTrainAlgorithmCommandHandler(
        ITrainBuilderAlgorithm trainBuilderAlgorithm,
        ILogger<BuildTrainAlgorithmCommandHandler> logger)
    {
        _trainBuilderAlgorithm = trainBuilderAlgorithm;
        _logger = logger;
    }

    public async Task<BuildTrainAlgorithmCommandResult> HandleAsync(
        BuildTrainAlgorithmCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The nullable limits and origin pass through unchanged, so a null stays null for the
            // algorithm to interpret. GradeFactor arrives as 1.0 unless the caller set it.
            var request = new TrainBuildAlgorithmRequest
            {
                TrainId = command.TrainId,
                LayoutId = command.LayoutId,
                OrganizationId = command.OrganizationId,
                OriginLocationId = command.OriginLocationId,
                MaxLengthFeet = command.MaxLengthFeet,
                MaxWeightLbs = command.MaxWeightLbs,
                ExcludedCarTypes = command.ExcludedCarTypes,
                IncludeCaboose = command.IncludeCaboose,
                RequireFred = command.RequireFred,
                GradeFactor = command.GradeFactor,
                BuildMode = command.BuildMode
            };

            var result = await _trainBuilderAlgorithm.BuildTrainAsync(request, cancellationToken);

            // A failure reported by the algorithm returns its Error text directly to the caller
            // and is not logged here.
            if (!result.IsSuccess)
            {
                return new BuildTrainAlgorithmCommandResult
                {
                    Success = false,
                    ErrorMessage = result.Error
                };
            }

            // Read with the null-forgiving operator, relying on a successful result always
            // carrying a value.
            var algoResult = result.Value!;

            _logger.LogInformation("BuildTrainAlgorithmCommand completed: {CarCount} cars, {Length:F0} ft, {Tonnage:F1} tons",
                algoResult.Cars.Count, algoResult.TotalLengthFeet, algoResult.TotalTonnage);

            // CarCount is the size of the returned Cars list. The car entries themselves are not
            // part of the command result.
            return new BuildTrainAlgorithmCommandResult
            {
                Success = true,
                CarCount = algoResult.Cars.Count,
                TotalLengthFeet = algoResult.TotalLengthFeet,
                TotalWeightLbs = algoResult.TotalWeightLbs,
                TotalTonnage = algoResult.TotalTonnage,
                BlockOrder = algoResult.BlockOrder,
                LocomotiveRequirements = algoResult.LocomotiveRequirements,
                Warnings = algoResult.Warnings
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error building train {TrainId}", command.TrainId);
            // Only the log holds the exception. The counts stay zero and BlockOrder and Warnings
            // stay empty lists.
            return new BuildTrainAlgorithmCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while building the train"
            };
        }
    }
}
