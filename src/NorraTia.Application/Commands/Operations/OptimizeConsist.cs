/*
 * Turns a train ID into an optimized consist ordering by handing the work to
 * ITrainBuilderAlgorithm and reshaping its result for the caller. A failed algorithm result is
 * passed through as an error message. A successful one becomes a car count, the ordered block
 * groups and any warnings. Any exception is logged and reported as a generic failure.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to optimize a train's consist ordering.
/// </summary>
public class OptimizeConsistCommand : ICommand<OptimizeConsistCommandResult>
{
    /// <summary>ID of the train to optimize.</summary>
    public Guid TrainId { get; set; }

    /// <summary>Organization ID for authorization.</summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of the OptimizeConsistCommand.
/// </summary>
public class OptimizeConsistCommandResult
{
    /// <summary>Whether the optimization succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if optimization failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Ordered list of block groups.</summary>
    public List<string> BlockOrder { get; set; } = new();

    /// <summary>Advisory warnings.</summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>Total number of cars in the consist.</summary>
    public int CarCount { get; set; }
}

/// <summary>
/// Handler for OptimizeConsistCommand.
/// </summary>
public class OptimizeConsistCommandHandler : ICommandHandler<OptimizeConsistCommand, OptimizeConsistCommandResult>
{
    private readonly ITrainBuilderAlgorithm _trainBuilderAlgorithm;
    private readonly ILogger<OptimizeConsistCommandHandler> _logger;

    public OptimizeConsistCommandHandler(
        ITrainBuilderAlgorithm trainBuilderAlgorithm,
        ILogger<OptimizeConsistCommandHandler> logger)
    {
        _trainBuilderAlgorithm = trainBuilderAlgorithm;
        _logger = logger;
    }

    public async Task<OptimizeConsistCommandResult> HandleAsync(
        OptimizeConsistCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The organization ID goes to the algorithm along with the train ID; this handler does
            // no lookup or authorization check of its own.
            var result = await _trainBuilderAlgorithm.OptimizeConsistAsync(
                command.TrainId,
                command.OrganizationId,
                cancellationToken);

            // On failure only ErrorMessage is set, so BlockOrder and Warnings stay as empty lists
            // and CarCount stays zero.
            if (!result.IsSuccess)
            {
                return new OptimizeConsistCommandResult
                {
                    Success = false,
                    ErrorMessage = result.Error
                };
            }

            // The null-forgiving operator relies on a successful result carrying a value; if Value
            // were null, the dereferences below would throw and the catch block would return the
            // generic error.
            var value = result.Value!;

            _logger.LogInformation(
                "OptimizeConsistCommand completed: {CarCount} cars in {Blocks} blocks",
                value.Cars.Count,
                value.BlockOrder.Count);

            // CarCount is taken from the Cars collection rather than summed over blocks, so it
            // matches the count written to the log just above.
            return new OptimizeConsistCommandResult
            {
                Success = true,
                CarCount = value.Cars.Count,
                BlockOrder = value.BlockOrder,
                Warnings = value.Warnings
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error optimizing consist for train {TrainId}", command.TrainId);
            return new OptimizeConsistCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while optimizing the consist"
            };
        }
    }
}
