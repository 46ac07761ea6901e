using NorraTia.Domain.Entities.Moderation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing user appeals against moderation actions
/// </summary>
public interface IAppealService
{
    /// <summary>
    /// Submit an appeal against a moderation action
    /// </summary>
    Task<ModerationAppeal> SubmitAppealAsync(
        Guid userId,
        Guid moderationActionId,
        string appealReason,
        string playerStatement,
        List<string>? evidenceUrls = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a user is eligible to appeal a specific moderation action
    /// </summary>
    Task<(bool eligible, string message)> CheckAppealEligibilityAsync(
        Guid userId,
        Guid moderationActionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get appeal by ID
    /// </summary>
    Task<ModerationAppeal?> GetAppealAsync(Guid appealId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all pending appeals (for admin review queue)
    /// </summary>
    Task<List<ModerationAppeal>> GetPendingAppealsAsync(
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all appeals for a specific user
    /// </summary>
    Task<List<ModerationAppeal>> GetUserAppealsAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Start review of an appeal (admin action)
    /// </summary>
    Task StartReviewAsync(
        Guid appealId,
        Guid reviewerId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Approve an appeal and reverse the moderation action
    /// </summary>
    Task ApproveAppealAsync(
        Guid appealId,
        Guid reviewerId,
        string reason,
        bool reverseSuspension = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deny an appeal
    /// </summary>
    Task DenyAppealAsync(
        Guid appealId,
        Guid reviewerId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Escalate an appeal to higher authority
    /// </summary>
    Task EscalateAppealAsync(
        Guid appealId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get appeal statistics for analytics
    /// </summary>
    Task<AppealStatistics> GetAppealStatisticsAsync(CancellationToken cancellationToken = default);
}
