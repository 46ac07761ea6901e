using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Service for generating training video scripts from certification module content.
/// Transforms slides and quiz questions into conversational avatar scripts.
/// </summary>
public interface ITrainingScriptGeneratorService
{
    /// <summary>
    /// Generate an avatar-ready script for a certification module.
    /// </summary>
    /// <param name="module">The certification module to generate script for</param>
    /// <param name="certification">The parent certification definition</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Result containing the avatar script and metadata</returns>
    Task<TrainingScriptResult> GenerateModuleScriptAsync(
        CertificationModule module,
        CertificationDefinition certification,
        CancellationToken ct = default);

    /// <summary>
    /// Generate scripts for all modules in a certification.
    /// </summary>
    /// <param name="certification">The certification definition with modules</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of script results for each module</returns>
    Task<List<TrainingScriptResult>> GenerateCertificationScriptsAsync(
        CertificationDefinition certification,
        CancellationToken ct = default);

    /// <summary>
    /// Generate a knowledge check script for an assessment section.
    /// </summary>
    /// <param name="module">The module containing the questions</param>
    /// <param name="questionCount">Number of questions per set</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generated knowledge check script</returns>
    Task<string> GenerateKnowledgeCheckScriptAsync(
        CertificationModule module,
        int questionCount,
        CancellationToken ct = default);
}
