using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces.Training;

/// <summary>
/// Service for generating training videos using Creatify AI avatars.
/// Creates AI-narrated training videos from module content and quiz questions.
/// </summary>
public interface ICreatifyVideoService
{
    /// <summary>
    /// Generate a training video for a module using Creatify AI avatars.
    /// </summary>
    /// <param name="module">The certification module to create video for</param>
    /// <param name="certification">The parent certification definition</param>
    /// <param name="options">Video generation options (avatar, voice, etc.)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Video generation result with job ID for status tracking</returns>
    Task<TrainingVideoResult> GenerateModuleVideoAsync(
        CertificationModule module,
        CertificationDefinition certification,
        TrainingVideoOptions? options = null,
        CancellationToken ct = default);

    /// <summary>
    /// Generate videos for all modules in a certification.
    /// </summary>
    /// <param name="certification">The certification definition with modules</param>
    /// <param name="options">Video generation options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of video generation results for each module</returns>
    Task<List<TrainingVideoResult>> GenerateCertificationVideosAsync(
        CertificationDefinition certification,
        TrainingVideoOptions? options = null,
        CancellationToken ct = default);

    /// <summary>
    /// Get the status of a video generation job.
    /// </summary>
    /// <param name="jobId">The job ID returned from generation</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Current status of the video generation</returns>
    Task<TrainingVideoResult> GetVideoStatusAsync(
        Guid jobId,
        CancellationToken ct = default);

    /// <summary>
    /// Get available AI avatars from Creatify.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of available avatars</returns>
    Task<List<TrainingAvatar>> GetAvailableAvatarsAsync(CancellationToken ct = default);

    /// <summary>
    /// Get available voices from ElevenLabs via Creatify.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of available voices</returns>
    Task<List<TrainingVoice>> GetAvailableVoicesAsync(CancellationToken ct = default);
}
