using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Text-to-Speech service for DPP content creation.
/// </summary>
public interface IDppTextToSpeechService
{
    /// <summary>
    /// Generate speech from text.
    /// </summary>
    /// <param name="request">TTS generation request</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation job for tracking the audio generation</returns>
    Task<DppGenerationJob> GenerateSpeechAsync(TextToSpeechRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Speech generation using SSML (Speech Synthesis Markup Language).
    /// </summary>
    /// <param name="request">SSML speech generation request</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation job for tracking</returns>
    Task<DppGenerationJob> GenerateSpeechFromSsmlAsync(SsmlSpeechRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Get available voices for a specific TTS provider.
    /// </summary>
    /// <param name="provider">TTS provider</param>
    /// <param name="languageCode">Optional language filter (e.g., "en-US")</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of available voices for the provider</returns>
    Task<List<TtsVoice>> GetVoicesAsync(DppGenerationProvider provider, string? languageCode = null, CancellationToken ct = default);
    
    /// <summary>
    /// Get TTS generation job.
    /// </summary>
    /// <param name="jobId">Job ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generation job</returns>
    Task<DppGenerationJob> GetJobAsync(Guid jobId, CancellationToken ct = default);
}
