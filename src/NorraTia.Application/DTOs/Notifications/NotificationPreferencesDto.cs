/*
 * Holds one user's notification settings as plain properties with no logic: channel switches,
 * per-category switches, email and push frequency, quiet hours and contact details.
 */
namespace NorraTia.Application.DTOs.Notifications;

/// <summary>
/// Notification preferences DTO
/// </summary>
public class NotificationPreferencesDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    
    // Channel preferences
    public bool EnableNotifications { get; set; }
    public bool EnableEmailNotifications { get; set; }
    public bool EnablePushNotifications { get; set; }
    public bool EnableSmsNotifications { get; set; }
    
    // Category preferences
    public bool SystemNotifications { get; set; }
    public bool SocialNotifications { get; set; }
    public bool MarketplaceNotifications { get; set; }
    public bool InventoryNotifications { get; set; }
    public bool ClubNotifications { get; set; }
    public bool SecurityNotifications { get; set; }
    
    // Frequency preferences
    public Domain.Enums.NotificationFrequency EmailFrequency { get; set; }
    /// <summary>
    /// Email and push each carry their own frequency, drawn from the shared domain enum.
    /// </summary>
    public Domain.Enums.NotificationFrequency PushFrequency { get; set; }
    
    // Quiet hours
    public string? QuietHoursStart { get; set; }
    /// <summary>
    /// The quiet-hour bounds and time zone are plain nullable strings, and nothing in this type
    /// parses or checks them.
    /// </summary>
    public string? QuietHoursEnd { get; set; }
    public string? TimeZone { get; set; }
    
    // Advanced settings
    public string? PreferredEmail { get; set; }
    public bool HtmlEmails { get; set; }
    public string? PhoneNumber { get; set; }
    public bool VerifiedPhone { get; set; }
    
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Unlike CreatedAt, this is nullable, so a record may have no update time.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
}
