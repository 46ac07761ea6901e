/*
 * Models a notification addressed to one user within an organization, holding its content, an
 * optional link to an entity, sender details, read/seen/archived state, per-channel delivery
 * flags, grouping data and an expiry. The two factories build either a sender-less system
 * notification or a notification sent by a user, each with an id from SequentialGuid. MarkAsRead,
 * MarkAsSeen and Archive set their flag and timestamp only once and ignore repeat calls. The
 * Mark*Delivered methods record delivery on each external channel and refresh the timestamp every
 * time they are called.
 */
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an in-app notification sent to a user within their organization.
/// Notifications support multiple delivery channels (In-App, Email, Push, SMS)
/// and can be categorized, prioritized, grouped, and linked to actionable URLs.
/// They can be scoped to a user, an organization, or both.
/// </summary>
public class Notification : BaseEntity, ITenantEntity
{
    public Guid UserId { get; set; }

    /// <summary>Gets or sets the organization this notification belongs to.</summary>
    public Guid OrganizationId { get; set; }
    public NotificationType Type { get; set; }
    public NotificationCategory Category { get; set; }
    /// <summary>
    /// New notifications default to Normal priority and count as delivered in-app unless these
    /// values are changed.
    /// </summary>
    public NotificationPriority Priority { get; set; } = NotificationPriority.Normal;

    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? IconUrl { get; set; }

    // Entity reference
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public string? ActionUrl { get; set; }

    // Sender
    public Guid? SenderId { get; set; }
    public string? SenderName { get; set; }
    public string? SenderAvatar { get; set; }

    // Status
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public bool IsArchived { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public bool IsSeen { get; set; }
    public DateTime? SeenAt { get; set; }

    // Delivery
    public bool DeliveredInApp { get; set; } = true;
    public bool DeliveredEmail { get; set; }
    public bool DeliveredPush { get; set; }
    public bool DeliveredSms { get; set; }
    public DateTime? EmailSentAt { get; set; }
    public DateTime? PushSentAt { get; set; }
    public DateTime? SmsSentAt { get; set; }

    // Grouping
    public string? GroupKey { get; set; }
    public int? GroupCount { get; set; }
    public DateTime? GroupLastUpdated { get; set; }

    // Actions
    public string? Actions { get; set; }

    // Expiry
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// Computed on every read against the current UTC time and never stored by this class; a null
    /// ExpiresAt means the notification never expires.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;

    // Metadata (JSON)
    public string? Metadata { get; set; }

    public virtual ApplicationUser User { get; set; } = null!;
    public virtual ApplicationUser? Sender { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    /// <summary>
    /// System notifications have Type System and no SenderId; the caller chooses the category and
    /// priority.
    /// </summary>
    public static Notification CreateSystemNotification(
        Guid userId,
        string title,
        string message,
        NotificationCategory category = NotificationCategory.System,
        NotificationPriority priority = NotificationPriority.Normal)
    {
        return new Notification
        {
            Id = SequentialGuid.NewGuid(),
            UserId = userId,
            Type = NotificationType.System,
            Category = category,
            Title = title,
            Message = message,
            Priority = priority,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Category is left at its enum default and Priority at Normal; the caller supplies the type
    /// and an optional entity reference.
    /// </summary>
    public static Notification CreateUserNotification(
        Guid userId,
        Guid senderId,
        string title,
        string message,
        NotificationType type,
        string? entityType = null,
        Guid? entityId = null)
    {
        return new Notification
        {
            Id = SequentialGuid.NewGuid(),
            UserId = userId,
            SenderId = senderId,
            Type = type,
            Title = title,
            Message = message,
            EntityType = entityType,
            EntityId = entityId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The guard keeps the first ReadAt and UpdatedAt, so marking a notification as read twice does
    /// not move its timestamps.
    /// </summary>
    public void MarkAsRead()
    {
        if (!IsRead)
        {
            IsRead = true;
            ReadAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void MarkAsSeen()
    {
        if (!IsSeen)
        {
            IsSeen = true;
            SeenAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void Archive()
    {
        if (!IsArchived)
        {
            IsArchived = true;
            ArchivedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Unlike the status methods, these delivery methods have no guard, so calling one again
    /// overwrites its sent time.
    /// </summary>
    public void MarkEmailDelivered()
    {
        DeliveredEmail = true;
        EmailSentAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkPushDelivered()
    {
        DeliveredPush = true;
        PushSentAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkSmsDelivered()
    {
        DeliveredSms = true;
        SmsSentAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The string is stored as given, and nothing here parses or checks it as JSON.
    /// </summary>
    public void SetActions(string actionsJson)
    {
        Actions = actionsJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
