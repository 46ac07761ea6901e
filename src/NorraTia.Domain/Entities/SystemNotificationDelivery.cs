using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Tracks delivery of a platform-level message to one or more user accounts.
    /// </summary>
    public class SystemNotificationDelivery
    {
        /// <summary>
        /// One delivery covers many recipients, each tracked in its own row.
        /// </summary>
        [Key]
        public int DeliveryId { get; set; }

        /// <summary>
        /// Subject line
        /// </summary>
        [Required, MaxLength(500)]
        public string Subject { get; set; } = null!;

        /// <summary>
        /// Message body
        /// </summary>
        [Required]
        public string Message { get; set; } = null!;

        /// <summary>
        /// Email | InApp | Both
        /// </summary>
        [Required, MaxLength(20)]
        public string MessageType { get; set; } = "Email";

        /// <summary>
        /// Pending | Sending | Completed | Failed
        /// </summary>
        [Required, MaxLength(20)]
        public string Status { get; set; } = "Pending";

        /// <summary>
        /// AccountId of the account administrator who sent this
        /// </summary>
        public int SentById { get; set; }

        /// <summary>
        /// When the delivery op was created
        /// </summary>
        public DateTime DeliveryDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When the delivery finished
        /// </summary>
        public DateTime? CompletedDate { get; set; }

        // Counts of how many recipients were targeted / sent / failed
        public int? RecipientCount { get; set; }
        /// <summary>
        /// The count fields are nullable: null means not yet computed, whereas 0 means computed and
        /// empty.
        /// </summary>
        public int? ValidRecipientCount { get; set; }
        /// <summary>
        /// Number of chat channels targeted, counted apart from the user recipients.
        /// </summary>
        public int? ChatChannelCount { get; set; }
        /// <summary>
        /// Totals across all channels; they may not equal the sum of the per-channel counts.
        /// </summary>
        public int? SuccessCount { get; set; }
        /// <summary>
        /// Null until the delivery is tallied.
        /// </summary>
        public int? FailureCount { get; set; }

        // Email-side summary
        public bool EmailSent { get; set; }
        /// <summary>
        /// The email counts only apply when EmailSent is true.
        /// </summary>
        public int? EmailSuccessCount { get; set; }
        /// <summary>
        /// Null until email sending is tallied.
        /// </summary>
        public int? EmailFailureCount { get; set; }

        // In-app summary
        public bool InAppSent { get; set; }
        /// <summary>
        /// The in-app counts only apply when InAppSent is true.
        /// </summary>
        public int? InAppSuccessCount { get; set; }
        /// <summary>
        /// Null until in-app delivery is tallied.
        /// </summary>
        public int? InAppFailureCount { get; set; }

        // Chat-side summary (aggregate, plus per-platform JSON)
        public bool ChatSent { get; set; }
        /// <summary>JSON summary: {"Telegram":{"Success":6,"Failure":0},"Teams":{"Success":0,"Failure":12}}</summary>
        public string? ChatChannelPlatformSummaryJson { get; set; }

        // Navigation
        public ApplicationUser SentBy { get; set; } = null!;
        /// <summary>
        /// Initialized to an empty list, so the collection is never null on new objects.
        /// </summary>
        public ICollection<SystemNotificationDeliveryRecipient> Recipients { get; set; } = new List<SystemNotificationDeliveryRecipient>();
    }

    /// <summary>
    /// One row per user targeted in a delivery.
    /// </summary>
    public class SystemNotificationDeliveryRecipient
    {
        /// <summary>
        /// One row per targeted account within one delivery.
        /// </summary>
        [Key]
        public int RecipientId { get; set; }

        /// <summary>
        /// Required parent delivery.
        /// </summary>
        public int DeliveryId { get; set; }
        public SystemNotificationDelivery Delivery { get; set; } = null!;

        /// <summary>
        /// This AccountId is an int, unlike the string Identity UserId used elsewhere.
        /// </summary>
        public int AccountId { get; set; }

        // Denormalized for export/history queries
        [Required, MaxLength(256)]
        public string Email { get; set; } = null!;
        /// <summary>
        /// Copied at send time, so it stays as it was even if the user later changes their name.
        /// </summary>
        [MaxLength(512)]
        public string? DisplayName { get; set; }

        /// <summary>
        /// NotSent | Sent | Failed
        /// </summary>
        [Required, MaxLength(20)]
        public string Status { get; set; } = "NotSent";
        /// <summary>
        /// Error message captured from the send pipeline.
        /// </summary>
        [MaxLength(1000)]
        public string? ErrorMessage { get; set; }

        /// <summary>Whether an email has been sent to this recipient.</summary>
        public bool EmailSent { get; set; }

        /// <summary>Email | InApp | Both — what the sender picked.</summary>
        [MaxLength(20)]
        public string? MessageType { get; set; }

        /// <summary>
        /// Null means the result is not yet known, which is distinct from false, a failed delivery.
        /// </summary>
        public bool? EmailDelivered { get; set; }
        /// <summary>
        /// Filled only when EmailDelivered is false.
        /// </summary>
        [MaxLength(1000)]
        public string? EmailErrorReason { get; set; }

        /// <summary>Whether an in-app notification was created for this recipient.</summary>
        public bool InAppSent { get; set; }

        /// <summary>FK to the NotificationDeliveryAttempt row holding the in-app delivery result.</summary>
        public int? InAppDeliveryAttemptId { get; set; }
        /// <summary>
        /// Optional link; null when no in-app attempt was recorded.
        /// </summary>
        public NotificationDeliveryAttempt? InAppDeliveryAttempt { get; set; }

        /// <summary>
        /// Null until something has been sent to this recipient.
        /// </summary>
        public DateTime? SentDate { get; set; }

        /// <summary>
        /// Per-platform message IDs for this recipient as a JSON object keyed by chat-platform name:
        ///   {"Telegram":"12345","Teams":"Conversation:dGhyZWFkX2Nvbm9k"}
        /// </summary>
        public string? ChatChannelPerPlatformMessageIdsJson { get; set; }
    }
}
