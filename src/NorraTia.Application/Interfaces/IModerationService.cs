using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for content moderation and safety
/// Why: Platform needs to moderate user-generated content, handle reports, and enforce community guidelines
/// </summary>
public interface IModerationService
{
    // Content Reporting
    /// <summary>
    /// Reports content for moderation review
    /// Why: Users need ability to flag inappropriate content for moderator attention
    /// </summary>
    Task<Result<ContentReport>> ReportContentAsync(
        ContentType contentType,
        Guid contentId,
        ReportReason reason,
        string description,
        string category = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reviews and takes action on a content report
    /// Why: Moderators review reports and enforce platform policies
    /// </summary>
    Task<Result> ReviewReportAsync(
        Guid reportId,
        ModerationAction action,
        string notes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets content flagged for moderation queue
    /// Why: Moderation dashboard shows moderators what needs review
    /// </summary>
    Task<Result<List<ContentReport>>> GetModerationQueueAsync(
        ModerationPriority? minPriority = null,
        int pageNumber = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default);

    // User Bans and Mutes
    /// <summary>
    /// Bans or mutes a user from timeline interactions
    /// Why: Repeat offenders need to be restricted from platform features
    /// </summary>
    Task<Result<UserBan>> BanUserAsync(
        Guid userId,
        BanType banType,
        string reason,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes a user ban or mute
    /// Why: Allow moderators to lift bans after cooling off period or successful appeal
    /// </summary>
    Task<Result> RevokeBanAsync(
        Guid banId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Appeals a ban decision
    /// Why: Users need ability to request reconsideration of moderation actions
    /// </summary>
    Task<Result> AppealBanAsync(
        Guid banId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets moderation history for a user
    /// Why: Moderators need to see past actions when reviewing reports
    /// </summary>
    Task<Result<List<ModerationLog>>> GetUserModerationHistoryAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    // Content Visibility and Filtering
    /// <summary>
    /// Checks if a user is banned
    /// Why: Need quick check before allowing access
    /// </summary>
    Task<bool> IsUserBannedAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a user is muted
    /// Why: Muted users can view but not participate
    /// </summary>
    Task<bool> IsUserMutedAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if content is flagged
    /// Why: Need to hide critical content from regular users
    /// </summary>
    Task<bool> IsContentFlaggedAsync(
        Guid contentId,
        string contentType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user's warning count
    /// Why: Moderators need to see how often a user has been warned
    /// </summary>
    Task<int> GetUserWarningCountAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Auto-moderates flagged content based on thresholds
    /// Why: Reduce moderator workload by auto-hiding critical content
    /// </summary>
    Task AutoModerateFlaggedContentAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears expired warnings and mutes
    /// Why: Warnings should expire over time
    /// </summary>
    Task CleanupExpiredActionsAsync(
        CancellationToken cancellationToken = default);
}
