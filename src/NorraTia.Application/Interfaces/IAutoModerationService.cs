using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Auto-moderation service for detecting and handling profanity/violations
/// </summary>
public interface IAutoModerationService
{
    /// <summary>
    /// Analyze content for profanity and violations
    /// </summary>
    /// <param name="content">Content to analyze</param>
    /// <param name="userId">User ID who created the content</param>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Moderation result with flags and actions taken</returns>
    Task<ContentModerationResult> AnalyzeContentAsync(
        string content,
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if user should be auto-banned based on violation history
    /// </summary>
    /// <param name="userId">User ID to evaluate</param>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Decision whether the user should be banned</returns>
    Task<AutoBanDecision> EvaluateAutoBanAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get auto-moderation settings for organization
    /// </summary>
    Task<Result<AutoModerationSettings>> GetSettingsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update auto-moderation settings for organization
    /// </summary>
    Task<Result> UpdateSettingsAsync(
        AutoModerationSettings settings,
        CancellationToken cancellationToken = default);
}
