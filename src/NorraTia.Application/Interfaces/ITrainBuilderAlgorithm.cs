using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Port for the ConsistBuilder (CB-1). Implementations answer the question:
/// "given this train roster and the locomotives on hand, build me a consist
/// that meets HOAR speed/tonnage handling and CORE AAR air-brake rules."
/// </summary>
public interface ITrainBuilderAlgorithm
{
    /// <summary>Validate consist against speed/tonnage/adhesion + CORE rules.</summary>
    Task<Result<TrainBuildAlgorithmResult>> BuildTrainAsync(
        TrainBuildAlgorithmRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Re-check an already-assigned consist against current rules. Useful
    /// after a manual slot edit (CarInheritance preset apply) so the
    /// inspector can show updated speed/grade/CORE findings.
    /// </summary>
    Task<Result<TrainBuildAlgorithmResult>> OptimizeConsistAsync(
        Guid trainId,
        Guid organizationId,
        CancellationToken ct = default);

    /// <summary>Tonnage-vs-power request without building a full consist.</summary>
    Task<Result<LocomotiveRequirements>> CalculateLocomotiveRequirementsAsync(
        Guid trainId,
        Guid organizationId,
        CancellationToken ct = default);

    /// <summary>Validation envelope only (used by stitched Train Builder).</summary>
    Task<Result<ConsistValidationResult>> ValidateConsistAsync(
        Guid trainId,
        Guid organizationId,
        CancellationToken ct = default);
}
