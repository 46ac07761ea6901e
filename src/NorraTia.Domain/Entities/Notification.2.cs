using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Notification Entity
    /// Represents user notifications for platform events
    /// </summary>
    public class Notification
    {
        #region Identity
        
        /// <summary>
        /// Key property found by the Entity Framework naming convention, since no [Key] attribute
        /// is present.
        /// </summary>
        public int NotificationId { get; set; }
        
        /// <summary>
        /// Required owner of the row, backed by the User navigation; the null-forgiving initializer
        /// only silences the compiler, so it must be set before saving.
        /// </summary>
        public string UserId { get; set; } = null!;
        
        public string? Title { get; set; }
        
        /// <summary>
        /// Required body text; the null! initializer does not supply a value, so an unset Message
        /// fails at save time instead of at construction.
        /// </summary>
        public string Message { get; set; } = null!;
        
        /// <summary>
        /// Holds an enum name as a string, so renaming a NotificationType member leaves existing
        /// rows holding the old name.
        /// </summary>
        public string Type { get; set; } = null!; // NotificationType enum
        
        /// <summary>
        /// Optional; a null Category is simply not matched by any per-category preference row.
        /// </summary>
        public string? Category { get; set; } // NotificationCategory enum
        
        #endregion

        #region Context

        /// <summary>The entity type this notification concerns, e.g. "Waybill", "Shipment", "Invoice"</summary>
        public string? RelatedEntityType { get; set; }

        /// <summary>The entity ID this notification concerns</summary>
        public string? RelatedEntityId { get; set; }

        /// <summary>URL the notification should navigate to when clicked</summary>
        public string? ActionUrl { get; set; }

        #endregion
        
        #region Sender Information
        
        /// <summary>
        /// User ID of who triggered this notification
        /// Null for system notifications
        /// </summary>
        public string? TriggeredByUserId { get; set; }
        
        /// <summary>
        /// Copied at creation so the list can render without a join; it goes stale if the sender
        /// later renames.
        /// </summary>
        public string? TriggeredByUserName { get; set; } // Denormalized
        
        public string? TriggeredByUserAvatar { get; set; } // URL
        
        #endregion
        
        #region Status
        
        /// <summary>
        /// Kept alongside ReadDate; code that sets one should set the other, because nothing here
        /// ties them together.
        /// </summary>
        public bool IsRead { get; set; } = false;
        
        /// <summary>
        /// Null while unread.
        /// </summary>
        public DateTime? ReadDate { get; set; }
        
        /// <summary>
        /// Priority: Low, Normal, High, Urgent
        /// </summary>
        public string Priority { get; set; } = "Normal";
        
        #endregion
        
        #region Delivery
        
        /// <summary>
        /// Set in UTC when the object is constructed, not when it is inserted, so a delayed save
        /// keeps the earlier time.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        
        /// <summary>
        /// Null means the notification has no expiry.
        /// </summary>
        public DateTime? ExpiresDate { get; set; }
        
        /// <summary>
        /// Whether notification was sent via email
        /// </summary>
        public bool EmailSent { get; set; } = false;
        
        /// <summary>
        /// Meaningful only once EmailSent is true.
        /// </summary>
        public DateTime? EmailSentDate { get; set; }
        
        public string? EmailAddress { get; set; }
        
        /// <summary>
        /// Whether notification was sent via push notification
        /// </summary>
        public bool PushSent { get; set; } = false;
        
        /// <summary>
        /// Meaningful only once PushSent is true.
        /// </summary>
        public DateTime? PushSentDate { get; set; }
        
        public string? DeviceId { get; set; }
        
        /// <summary>
        /// Delivery attempts (for email/push)
        /// </summary>
        public int DeliveryAttempts { get; set; } = 0;
        
        /// <summary>
        /// Free text that holds the error detail alongside DeliveryAttempts; per-try history lives
        /// in NotificationDeliveryAttempt.
        /// </summary>
        public string? DeliveryErrors { get; set; }
        
        #endregion
        
        #region Action
        
        /// <summary>
        /// Optional action button text
        /// </summary>
        public string? ActionButtonText { get; set; }
        
        /// <summary>
        /// Optional image URL
        /// </summary>
        public string? ImageUrl { get; set; }
        
        /// <summary>
        /// Additional data as JSON
        /// </summary>
        public string? Data { get; set; }
        
        #endregion

        #region Kind

        /// <summary>PlatformNotificationKind string id.</summary>
        public string? Kind { get; set; }

        /// <summary>Fully-rendered HTML body.</summary>
        public string? BodyHtml { get; set; }

        /// <summary>Optimistic-concurrency token.</summary>
        public byte[]? RowVersion { get; set; }

        #endregion

        #region Navigation Properties
        
        /// <summary>
        /// Required navigation for UserId.
        /// </summary>
        public ApplicationUser User { get; set; } = null!;
        
        /// <summary>
        /// Null for system notifications, matching a null TriggeredByUserId.
        /// </summary>
        public ApplicationUser? TriggeredByUser { get; set; }
        
        #endregion
    }
    
    /// <summary>
    /// Notification type enumeration
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Member order fixes the integer values; if this enum is ever stored as an int, add new
        /// members only at the end.
        /// </summary>
        System,
        Social,
        Message,
        Comment,
        Like,
        Follow,
        Mention,
        MarketplaceSale,
        MarketplaceOffer,
        MarketplacePurchase,
        InventoryUpdate,
        ClubInvite,
        ClubEvent,
        SecurityAlert,
        Announcement,
        Reminder,
        Achievement,
        TransferRequest
    }
    
    /// <summary>
    /// Notification category enumeration
    /// </summary>
    public enum NotificationCategory
    {
        /// <summary>
        /// Has fewer members than the Enums-namespace NotificationCategory of the same name, so a
        /// name parsed from the larger set may not exist here.
        /// </summary>
        System,
        Social,
        Marketplace,
        Inventory,
        Club,
        Security,
        General
    }

    /// <summary>
    /// Notification priority enumeration
    /// </summary>
    public enum NotificationPriority
    {
        /// <summary>
        /// Declared order gives ascending severity, so integer comparison ranks Low below Urgent.
        /// </summary>
        Low,
        Normal,
        High,
        Urgent
    }

    /// <summary>
    /// Notification frequency enumeration
    /// </summary>
    public enum NotificationFrequency
    {
        /// <summary>
        /// Never means suppression, not a slower schedule.
        /// </summary>
        Instant,
        Hourly,
        Daily,
        Weekly,
        Never
    }

    /// <summary>
    /// Per-user notification preference (index view).
    /// One row per (UserId, Category).
    /// </summary>
    [Table("NotificationPreferences")]
    public class NotificationPreference
    {
        /// <summary>
        /// One row per (UserId, Category, Channel); uniqueness has to come from an index, because
        /// these attributes do not enforce it.
        /// </summary>
        [Key]
        public int PreferenceId { get; set; }

        /// <summary>
        /// 450 matches the ASP.NET Core Identity user key length, so the foreign key fits.
        /// </summary>
        [Required, MaxLength(450)]
        public string UserId { get; set; } = null!;
        public ApplicationUser User { get; set; } = null!;

        /// <summary>NotificationCategory as string. One of: System / Social / Marketplace / Inventory / Club / Security / General</summary>
        [Required, MaxLength(50)]
        public string Category { get; set; } = null!;

        /// <summary>Delivery channel of this preference.</summary>
        [Required, MaxLength(20)]
        public string Channel { get; set; } = null!;

        /// <summary>
        /// Defaults to false, so a newly created row turns the channel off unless Enabled is set.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>NotificationFrequency enum name.</summary>
        [MaxLength(20)]
        public string Frequency { get; set; } = "Instant";

        /// <summary>
        /// Modified stays null until the first edit.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedDate { get; set; }
    }
}
