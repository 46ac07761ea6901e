/*
 * Manages SystemMessage announcements through active-message queries, creation, updates and
 * activation, per-message interaction counters, and admin reporting. CreateAsync takes the type,
 * display mode and priority explicitly, while the emergency, maintenance and release variants take
 * fewer arguments.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing system messages/announcements.
/// </summary>
public interface ISystemMessageService
{
    // Query
    Task<IReadOnlyList<SystemMessage>> GetActiveBannerAlertsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Limit defaults to 5, unlike the default of 10 for GetActivePromotionalAsync.
    /// </summary>
    Task<IReadOnlyList<SystemMessage>> GetActiveFeedBulletinsAsync(int limit = 5, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SystemMessage>> GetActivePromotionalAsync(int limit = 10, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no limit, unlike the feed and promotional queries.
    /// </summary>
    Task<IReadOnlyList<SystemMessage>> GetActiveByTypeAsync(SystemMessageType type, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no message exists for the given ID.
    /// </summary>
    Task<SystemMessage?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    // Create
    Task<SystemMessage> CreateAsync(
        string title,
        string content,
        SystemMessageType messageType,
        SystemMessageDisplay displayType,
        SystemMessagePriority priority,
        Guid createdByUserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no type, display or priority arguments, unlike CreateAsync.
    /// </summary>
    Task<SystemMessage> CreateEmergencyAsync(
        string title,
        string content,
        Guid createdByUserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a start and end time, which CreateAsync does not take.
    /// </summary>
    Task<SystemMessage> CreateMaintenanceAsync(
        string title,
        string content,
        DateTime startsAt,
        DateTime endsAt,
        Guid createdByUserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a version string and a release notes URL in place of a title.
    /// </summary>
    Task<SystemMessage> CreateReleaseAsync(
        string version,
        string content,
        string releaseNotesUrl,
        Guid createdByUserId,
        CancellationToken cancellationToken = default);

    // Update
    Task<SystemMessage> UpdateAsync(
        Guid id,
        string title,
        string content,
        string? summary,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activate, deactivate and delete return no value, so the caller gets no result to check.
    /// </summary>
    Task ActivateAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeactivateAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    // Interactions
    Task RecordViewAsync(Guid messageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Dismiss and action-click recording take only a message ID; IsMessageDismissedAsync and
    /// CanDismissAsync are the members that take a user ID.
    /// </summary>
    Task RecordDismissAsync(Guid messageId, CancellationToken cancellationToken = default);
    Task RecordActionClickAsync(Guid messageId, CancellationToken cancellationToken = default);
    Task<bool> IsMessageDismissedAsync(Guid messageId, Guid userId, CancellationToken cancellationToken = default);

    // Admin
    Task<IReadOnlyList<SystemMessage>> GetAllForAdminAsync(int skip = 0, int take = 50, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns aggregate SystemMessageStats rather than a list of messages.
    /// </summary>
    Task<SystemMessageStats> GetStatsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an int count for the given message.
    /// </summary>
    Task<int> SendNotificationsAsync(Guid messageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no arguments besides the token and returns an int count.
    /// </summary>
    Task<int> ExpireOldMessagesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Answers per user, taking both the message ID and the user ID.
    /// </summary>
    Task<bool> CanDismissAsync(Guid messageId, Guid userId, CancellationToken cancellationToken = default);
}
