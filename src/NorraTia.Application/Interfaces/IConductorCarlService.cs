namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for generating contextual AI responses to user questions about rolling stock.
/// Provides equipment-specific information about models, history, markings, and authenticity.
/// </summary>
public interface IConductorCarlService
{
    /// <summary>
    /// Gets AI-generated response to a user's question about rolling stock.
    /// </summary>
    /// <param name="userId">User ID.</param>
    /// <param name="request">Question request with optional equipment context.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>AI response with answer and suggestions.</returns>
    Task<CarlResponse> GetGuidanceAsync(Guid userId, CarlGuidanceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets AI-generated response for equipment-specific historical context.
    /// </summary>
    /// <param name="userId">User ID.</param>
    /// <param name="moduleId">Module ID for context.</param>
    /// <param name="question">Additional question (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>AI response with historical context.</returns>
    Task<CarlResponse> GetModuleHintAsync(Guid userId, Guid moduleId, string? question, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets AI-generated encouragement message based on user's experience level.
    /// </summary>
    /// <param name="userId">User ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>AI response with encouragement for beginners.</returns>
    Task<CarlResponse> GetEncouragementAsync(Guid userId, CancellationToken cancellationToken = default);
}
