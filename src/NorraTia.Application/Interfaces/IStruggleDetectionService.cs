using NorraTia.Application.DTOs.Training;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Detects when a learner is struggling on a training exam.
/// Looks at consecutive fails, fail rate, and recent time spent without
/// progress to decide a graduated intervention.
/// </summary>
public interface IStruggleDetectionService
{
    /// <summary>
    /// A null certificationDefinitionId means the check is not restricted to one certification.
    /// </summary>
    Task<StruggleDetectionResult> DetectAsync(
        Guid userId,
        Guid? certificationDefinitionId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records that the learner has seen an intervention of the given type.
    /// </summary>
    Task AcknowledgeInterventionAsync(
        Guid userId,
        StruggleInterventionType interventionType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The null rule for certificationDefinitionId is the same as in DetectAsync.
    /// </summary>
    Task<StruggleHistorySummary> GetHistoryAsync(
        Guid userId,
        Guid? certificationDefinitionId = null,
        CancellationToken cancellationToken = default);
}
