namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Service for generating training content with photos for certification modules.
/// Orchestrates module content generation followed by photo search.
/// </summary>
public interface ITrainingContentGeneratorService
{
    /// <summary>
    /// Generate content and photos for a single module.
    /// </summary>
    /// <param name="moduleId">The module ID to generate content for</param>
    /// <param name="forceRegenerate">If true, regenerate even if content exists</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation result including content and photos</returns>
    Task<ContentGenerationResult> GenerateModuleContentAsync(
        Guid moduleId,
        bool forceRegenerate = false,
        CancellationToken ct = default);

    /// <summary>
    /// Generate content for all modules in a certification.
    /// </summary>
    /// <param name="certificationId">The certification ID</param>
    /// <param name="forceRegenerate">If true, regenerate all modules</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Results for each module</returns>
    Task<List<ContentGenerationResult>> GenerateCertificationContentAsync(
        Guid certificationId,
        bool forceRegenerate = false,
        CancellationToken ct = default);

    /// <summary>
    /// Get modules that need content generated.
    /// </summary>
    /// <param name="certificationId">Optional certification filter</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Modules needing content</returns>
    Task<List<ModuleContentStatus>> GetContentStatusAsync(
        Guid? certificationId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Generate AI illustrations for a module (without photos).
    /// </summary>
    Task<IllustrationGenerationResult> GenerateIllustrationsOnlyAsync(
        Guid moduleId,
        CancellationToken ct = default);
}
