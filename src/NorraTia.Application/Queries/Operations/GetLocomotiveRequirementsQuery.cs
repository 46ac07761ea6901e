/*
 * Asks the train builder algorithm to compute locomotive requirements for one train within the
 * current organization. It copies the computed figures into a LocomotiveRequirementsDto. The
 * handler does no database work itself. It supplies the tenant id from ITenantService and turns
 * the algorithm's success or error result into the same Success and ErrorMessage envelope the
 * other operations queries use.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query for getting locomotive requirements for a train
/// </summary>
public class GetLocomotiveRequirementsQuery : IQuery<GetLocomotiveRequirementsResult>
{
    /// <summary>
    /// Train to evaluate; passed through unchanged together with the tenant id.
    /// </summary>
    public Guid TrainId { get; set; }
}

/// <summary>
/// Result for the GetLocomotiveRequirements query
/// </summary>
public class GetLocomotiveRequirementsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public LocomotiveRequirementsDto? Requirements { get; set; }
}

/// <summary>
/// Query handler for getting locomotive requirements for a train
/// </summary>
public class GetLocomotiveRequirementsQueryHandler : IQueryHandler<GetLocomotiveRequirementsQuery, GetLocomotiveRequirementsResult>
{
    /// <summary>
    /// Performs the calculation; this handler only adapts its result.
    /// </summary>
    private readonly ITrainBuilderAlgorithm _trainBuilderAlgorithm;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetLocomotiveRequirementsQueryHandler> _logger;

    public GetLocomotiveRequirementsQueryHandler(
        ITrainBuilderAlgorithm trainBuilderAlgorithm,
        ITenantService tenantService,
        ILogger<GetLocomotiveRequirementsQueryHandler> logger)
    {
        _trainBuilderAlgorithm = trainBuilderAlgorithm;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetLocomotiveRequirementsResult> HandleAsync(
        GetLocomotiveRequirementsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new GetLocomotiveRequirementsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The tenant id is passed explicitly, so limiting the lookup to the organization rests
            // with the algorithm rather than with a query filter here.
            var result = await _trainBuilderAlgorithm.CalculateLocomotiveRequirementsAsync(
                query.TrainId,
                tenantId.Value,
                cancellationToken);

            // An algorithm failure is passed through with its own Error text. Exceptions, by
            // contrast, are replaced by the generic message below.
            if (!result.IsSuccess)
            {
                return new GetLocomotiveRequirementsResult
                {
                    Success = false,
                    ErrorMessage = result.Error
                };
            }

            // The null-forgiving operator relies on a successful result always carrying a Value.
            // If Value were null, reading TrailingTonnage would throw and end in the catch block.
            var requirements = result.Value!;

            // Each of the six figures is copied one for one, with no rounding or unit conversion
            // here.
            return new GetLocomotiveRequirementsResult
            {
                Success = true,
                Requirements = new LocomotiveRequirementsDto
                {
                    TrailingTonnage = requirements.TrailingTonnage,
                    RequiredHorsepower = requirements.RequiredHorsepower,
                    MinimumUnits = requirements.MinimumUnits,
                    RecommendedUnits = requirements.RecommendedUnits,
                    GradeFactor = requirements.GradeFactor,
                    AverageLocoHorsepower = requirements.AverageLocoHorsepower
                }
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with the train id and returned as a
            // generic failure.
            _logger.LogError(ex, "Error calculating locomotive requirements for train {TrainId}", query.TrainId);
            return new GetLocomotiveRequirementsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while calculating locomotive requirements"
            };
        }
    }
}
