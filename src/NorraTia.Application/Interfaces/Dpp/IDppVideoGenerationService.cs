using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Interface for DPP video generation service using Creatify AI.
/// Provides avatar video, URL to video, AI Shorts, and text-to-video generation.
/// </summary>
public interface IDppVideoGenerationService
{
    /// <summary>
    /// Create an avatar video.
    /// </summary>
    /// <param name="request">Avatar video request parameters</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation job for tracking video creation progress</returns>
    Task<DppGenerationJob> CreateAvatarVideoAsync(AvatarVideoRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Create a video from a web URL.
    /// </summary>
    /// <param name="url">Web URL to create video from</param>
    /// <param name="request">URL to video request parameters</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation job for tracking video creation progress</returns>
    Task<DppGenerationJob> CreateUrlToVideoAsync(string url, UrlToVideoRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Create AI-generated short-form video content.
    /// </summary>
    /// <param name="request">AI shorts video request parameters</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation job for tracking video creation progress</returns>
    Task<DppGenerationJob> CreateAiShortsAsync(AiShortsRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Create a video from a text prompt/script.
    /// </summary>
    /// <param name="request">Text to video request parameters</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation job for tracking video creation progress</returns>
    Task<DppGenerationJob> CreateTextToVideoAsync(TextToVideoRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Get the status of a video generation job.
    /// </summary>
    /// <param name="jobId">DPP job ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation job with current status</returns>
    Task<DppGenerationJob> GetJobStatusAsync(Guid jobId, CancellationToken ct = default);
    
    /// <summary>
    /// Get available avatars for video generation.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of available avatar options</returns>
    Task<List<CreatifyAvatar>> GetAvatarsAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Get available voice options for video generation.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of available voice options</returns>
    Task<List<CreatifyVoice>> GetVoicesAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Get available video templates.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of available template options</returns>
    Task<List<CreatifyTemplate>> GetTemplatesAsync(CancellationToken ct = default);
}
