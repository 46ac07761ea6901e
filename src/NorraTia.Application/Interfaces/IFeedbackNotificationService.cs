namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for sending feedback-related notifications.
/// Handles bug report and feature request notifications with per-user preference checking.
/// </summary>
public interface IFeedbackNotificationService
{
    /// <summary>
    /// Send submission confirmation to bug reporter.
    /// </summary>
    Task SendBugReportConfirmationAsync(
        Guid userId,
        string bugTitle,
        string publicId,
        string severity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send status update to bug reporter.
    /// </summary>
    Task SendBugReportStatusUpdateAsync(
        Guid userId,
        string bugTitle,
        string publicId,
        string oldStatus,
        string newStatus,
        string? adminNote,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send critical bug alert to organization administrators.
    /// </summary>
    Task AlertAdminsAboutCriticalBugAsync(
        Guid organizationId,
        string bugTitle,
        string publicId,
        string severity,
        Guid reportedByUserId,
        string pageUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send submission confirmation to feature requester.
    /// </summary>
    Task SendFeatureRequestConfirmationAsync(
        Guid userId,
        string featureTitle,
        string publicId,
        string category,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send status update to feature requester.
    /// </summary>
    Task SendFeatureRequestStatusUpdateAsync(
        Guid userId,
        string featureTitle,
        string publicId,
        string oldStatus,
        string newStatus,
        string? adminResponse,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send feature shipped notification to requester.
    /// </summary>
    Task SendFeatureShippedNotificationAsync(
        Guid userId,
        string featureTitle,
        string publicId,
        string? releaseNotes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify all voters when a feature they voted for ships.
    /// </summary>
    Task NotifyVotersAboutShippedFeatureAsync(
        Guid featureRequestId,
        string featureTitle,
        string publicId,
        string? releaseNotes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Alert admins about high-vote feature requests.
    /// </summary>
    Task AlertAdminsAboutHighVoteFeatureAsync(
        string featureTitle,
        string publicId,
        int totalVotes,
        decimal weightedScore,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Alert admins about NPS score changes.
    /// </summary>
    Task AlertAdminsAboutNpsScoreAsync(
        decimal currentNpsScore,
        decimal previousNpsScore,
        int responseCount,
        string alertType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send notification to reporter when bug is marked as fixed.
    /// </summary>
    Task SendBugReportFixedNotificationAsync(
        Guid userId,
        string bugTitle,
        string publicId,
        string? fixedInVersion,
        string? releaseNotesUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify all followers when a bug is marked as fixed.
    /// </summary>
    Task NotifyFollowersAboutBugFixAsync(
        Guid bugReportId,
        string bugTitle,
        string publicId,
        string? fixedInVersion,
        string? releaseNotesUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify the given followers that a comment was added to a bug report.
    /// </summary>
    Task NotifyFollowersAboutCommentAsync(
        IReadOnlyList<Guid> followerUserIds,
        string bugTitle,
        string publicId,
        CancellationToken cancellationToken = default);
}
