using System.Text.Json.Serialization;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents the notification delivery and event preferences for a user.
/// Controls which notification channels (Email, Push, SMS) are enabled,
/// how frequently notifications are delivered, quiet-hours settings,
/// and granular per-category event subscriptions for in-app notifications.
/// </summary>
public class NotificationPreferences : BaseEntity
{
    public Guid UserId { get; set; }

    public bool EnableNotifications { get; set; } = true;
    public bool EnableEmailNotifications { get; set; } = true;
    public bool EnablePushNotifications { get; set; } = true;
    /// <summary>
    /// SMS is opt-in, unlike the other channels; VerifiedPhone is not tied to this flag.
    /// </summary>
    public bool EnableSmsNotifications { get; set; } = false;

    // Per-category settings
    public bool SystemNotifications { get; set; } = true;
    public bool SocialNotifications { get; set; } = true;
    public bool MarketplaceNotifications { get; set; } = true;
    public bool InventoryNotifications { get; set; } = true;
    public bool ClubNotifications { get; set; } = true;
    public bool SecurityNotifications { get; set; } = true;

    // Delivery timing
    public NotificationFrequency EmailFrequency { get; set; }
    public NotificationFrequency PushFrequency { get; set; }

    // Quiet hours
    public string? QuietHoursStart { get; set; } // "22:00"
    public string? QuietHoursEnd { get; set; }   // "07:00"
    public string? TimeZone { get; set; }

    // Event preferences (JSON)
    public string? EventPreferences { get; set; }

    // Device tokens for push notifications
    public string? DeviceTokens { get; set; }

    // Push subscription endpoints (Web Push API)
    public string? PushSubscriptions { get; set; }

    // Email preferences
    public bool HtmlEmails { get; set; } = true;
    public string? PreferredEmail { get; set; }

    // SMS preferences
    public string? PhoneNumber { get; set; }
    public bool VerifiedPhone { get; set; }
    public Guid OrganizationId { get; set; }

    public virtual ApplicationUser User { get; set; } = null!;

    /// <summary>
    /// Repeats the property initializers; the category flags are left at their default of true.
    /// </summary>
    public static NotificationPreferences CreateDefault(Guid userId)
    {
        return new NotificationPreferences
        {
            Id = SequentialGuid.NewGuid(),
            UserId = userId,
            EnableNotifications = true,
            EnableEmailNotifications = true,
            EnablePushNotifications = true,
            EnableSmsNotifications = false,
            CreatedAt = DateTime.UtcNow
        };
    }
}
