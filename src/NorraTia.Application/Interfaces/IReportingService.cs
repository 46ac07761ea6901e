using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Moderation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for player and content reporting.
/// Handles report submission, deduplication, and moderation workflow.
/// </summary>
public interface IReportingService
{
    /// <summary>
    /// Submit a new report against another player or content.
    /// Checks for duplicates and assigns severity automatically if not specified.
    /// </summary>
    Task<PlayerReport> SubmitReportAsync(
        Guid reporterId,
        Guid reportedPlayerId,
        string category,
        string severity,
        string title,
        string description,
        bool isAnonymous = false,
        List<string>? evidenceUrls = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Find existing duplicate report for same category/reporter/reported within lookback period.
    /// </summary>
    Task<PlayerReport?> FindDuplicateReportAsync(
        Guid reporterId,
        Guid reportedPlayerId,
        string category,
        TimeSpan? lookbackPeriod = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all pending reports awaiting moderation, ordered by created date.
    /// </summary>
    Task<List<PlayerReport>> GetPendingReportsAsync(
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get reports by status.
    /// </summary>
    Task<List<PlayerReport>> GetReportsByStatusAsync(
        string status,
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Assign a report to a moderator for investigation.
    /// </summary>
    Task AssignReportAsync(
        Guid reportId,
        Guid moderatorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve a report with action taken (removed content, banned user, etc).
    /// </summary>
    Task ResolveReportAsync(
        Guid reportId,
        Guid moderatorId,
        string actionTaken,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Dismiss a report without action (false report, duplicate, etc).
    /// </summary>
    Task DismissReportAsync(
        Guid reportId,
        Guid moderatorId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get aggregated report counts by status.
    /// </summary>
    Task<Dictionary<string, int>> GetReportCountsByStatusAsync(
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Service interface for player reputation and restrictions management.
/// </summary>
public interface IReputationService
{
    /// <summary>
    /// Get reputation for a player.
    /// </summary>
    Task<PlayerReputation?> GetReputationAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get or create reputation record for a player.
    /// </summary>
    Task<PlayerReputation> GetOrCreateReputationAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Record a moderation action against a user (e.g., content removed, trading restricted).
    /// Updates reputation score based on action severity.
    /// </summary>
    Task RecordModerationActionAsync(Guid userId, string actionType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a user is currently restricted.
    /// </summary>
    Task<bool> IsUserRestrictedAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get reputation tier for a user.
    /// </summary>
    Task<ReputationTier> GetReputationTierAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process daily reputation updates (recovery, penalty expiry, etc).
    /// Called by background job.
    /// </summary>
    Task ProcessDailyReputationUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all restricted users (for moderation review).
    /// </summary>
    Task<List<PlayerReputation>> GetRestrictedUsersAsync(
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default);
}
