using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for notification management
/// Why: Users need to receive system alerts, event notifications, and social interactions
/// </summary>
public interface INotificationService
{
    // Send Notifications
    /// <summary>
    /// Sends system notification to user
    /// Why: System needs to communicate important events to users
    /// </summary>
    Task<Result<Notification>> SendSystemNotificationAsync(
        Guid userId,
        string title,
        string message,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends user-generated notification
    /// Why: Users need to notify each other about events, offers, and social interactions
    /// </summary>
    Task<Result<Notification>> SendUserNotificationAsync(
        Guid userId,
        Guid senderId,
        string title,
        string message,
        NotificationType type,
        string entityType = null,
        Guid? entityId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends notifications to multiple users
    /// Why: Need bulk notification capability for event announcements and system messages
    /// </summary>
    Task<Result> SendBulkNotificationAsync(
        List<Guid> userIds,
        string title,
        string message,
        NotificationType type,
        CancellationToken cancellationToken = default);

    // Get Notifications
    /// <summary>
    /// Gets notifications for a user with filtering
    /// Why: Users need to see their notifications organized by read/unread status
    /// </summary>
    Task<Result<List<Notification>>> GetUserNotificationsAsync(
        Guid userId,
        bool includeRead = false,
        int pageNumber = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets unread notification count
    /// Why: Need to show notification badge/counter in UI
    /// </summary>
    Task<Result<int>> GetUnreadCountAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets recent notifications (for dropdown/popup)
    /// Why: Users need quick access to latest notifications without full page load
    /// </summary>
    Task<Result<List<Notification>>> GetRecentNotificationsAsync(
        Guid userId,
        int count = 5,
        CancellationToken cancellationToken = default);

    // Notification Actions
    /// <summary>
    /// Marks notification as read
    /// Why: Users need to clear notification badge and mark as seen
    /// </summary>
    Task<Result> MarkAsReadAsync(
        Guid notificationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks all notifications as read
    /// Why: Users want to clear all unread notifications at once
    /// </summary>
    Task<Result> MarkAllAsReadAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Archives notification
    /// Why: Users need to archive old notifications to reduce clutter
    /// </summary>
    Task<Result> ArchiveNotificationAsync(
        Guid notificationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes notification
    /// Why: Users can permanently remove notifications
    /// </summary>
    Task<Result> DeleteNotificationAsync(
        Guid notificationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Dismisses a notification
    /// Why: Users need to dismiss notifications without responding
    /// </summary>
    Task<Result> DismissNotificationAsync(
        Guid notificationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs notification action (accepts invitation, responds to offer, etc.)
    /// Why: Notifications can be actionable - need to process user response
    /// </summary>
    Task<Result> AcceptNotificationActionAsync(
        Guid notificationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Responds to an event invitation
    /// Why: Users can accept or decline event invitations
    /// </summary>
    Task<Result> RespondToEventAsync(
        Guid notificationId,
        string response,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Declines an offer to sell
    /// Why: Users can decline offers from other users
    /// </summary>
    Task<Result> DeclineOfferAsync(
        Guid notificationId,
        CancellationToken cancellationToken = default);

    // Notification Preferences
    /// <summary>
    /// Gets user's notification preferences
    /// Why: Users control which notifications they receive and how
    /// </summary>
    Task<Result<NotificationPreferences>> GetPreferencesAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates user's notification preferences
    /// Why: Users need to customize notification settings
    /// </summary>
    Task<Result> UpdatePreferencesAsync(
        Guid userId,
        NotificationPreferences preferences,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers a device token for push notifications
    /// Why: Push notifications require device tokens
    /// </summary>
    Task<Result> RegisterDeviceTokenAsync(
        Guid userId,
        string deviceToken,
        string platform,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unregisters a device token
    /// Why: User logged out or disabled notifications
    /// </summary>
    Task<Result> UnregisterDeviceTokenAsync(
        Guid userId,
        string deviceToken,
        CancellationToken cancellationToken = default);

    // Push Notifications
    /// <summary>
    /// Broadcasts notification to user
    /// </summary>
    Task<Result> BroadcastNotificationAsync(
        Notification notification,
        CancellationToken cancellationToken = default);
}
