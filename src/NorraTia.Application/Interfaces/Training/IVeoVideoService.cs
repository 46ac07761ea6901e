namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Veo 3.1 video generation service for producing training video content.
/// Combines AI-generated illustrations, narration, and transitions into
/// sequenced video segments for the NorraTia training academy.
/// </summary>
public interface IVeoVideoService
{
    /// <summary>
    /// Generate a complete training video for a module by combining its
    /// illustrations, narration, and segment ordering into Veo 3.1 segments.
    /// </summary>
    /// <param name="moduleId">The certification module to generate video for</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Result containing video generation metadata</returns>
    Task<VideoGenerationResult> GenerateModuleVideoAsync(
        Guid moduleId,
        CancellationToken ct = default);

    /// <summary>
    /// Generate training videos for all modules in a certification sequentially.
    /// </summary>
    /// <param name="certificationId">The certification definition ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Results for each module's video generation</returns>
    Task<List<VideoGenerationResult>> GenerateCertificationVideosAsync(
        Guid certificationId,
        CancellationToken ct = default);

    /// <summary>
    /// Call the Veo 3.1 API to generate a single video segment from a text prompt.
    /// Returns immediately with an operation name for polling.
    /// </summary>
    /// <param name="prompt">The text prompt describing the video segment</param>
    /// <param name="options">Video generation options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Result containing the operation name and status</returns>
    Task<VideoSegmentResult> GenerateVideoSegmentAsync(
        string prompt,
        VideoGenerationOptions options,
        CancellationToken ct = default);

    /// <summary>
    /// Check the status of a long-running Veo API operation.
    /// </summary>
    /// <param name="operationName">The operation name from GenerateVideoSegmentAsync</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Current operation status</returns>
    Task<VideoOperationStatus> CheckOperationStatusAsync(
        string operationName,
        CancellationToken ct = default);

    /// <summary>
    /// Get video generation status for all modules across all certifications.
    /// </summary>
    /// <returns>Dashboard of module video completion status</returns>
    Task<List<ModuleVideoStatus>> GetVideoStatusAsync();
}
