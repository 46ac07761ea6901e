using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Append-only delivery attempt log. One row per channel-delivery try inside a
    /// NotificationJob.
    /// </summary>
    [Table("NotificationDeliveryAttempts")]
    public class NotificationDeliveryAttempt
    {
        /// <summary>
        /// The summary calls this log append-only; update paths would break the audit trail.
        /// </summary>
        [Key]
        public int AttemptId { get; set; }

        /// <summary>
        /// Attempts link to the notification, not to a NotificationJob row.
        /// </summary>
        public int NotificationId { get; set; }
        public Notification Notification { get; set; } = null!;

        /// <summary>Channel: one NotificationChannels flag.</summary>
        [Required, MaxLength(20)]
        public string Channel { get; set; } = null!;

        /// <summary>Provider id at the time of the attempt (historical record — provider rows may be deleted later).</summary>
        public int? ProviderId { get; set; }

        /// <summary>Status: "Succeeded", "Failed", "OptedOut", "RateLimited", "MisconfiguredProvider", "Pending", "Delivered", etc.</summary>
        [Required, MaxLength(40)]
        public string Status { get; set; } = null!;

        /// <summary>Provider-issued id: FCM message_id, email Message-ID header, Twilio sid, etc.</summary>
        [MaxLength(200)]
        public string? ProviderMessageId { get; set; }

        /// <summary>Sanitised error detail for non-success attempts.</summary>
        public string? ErrorDetail { get; set; }

        /// <summary>
        /// UTC; set when the object is constructed.
        /// </summary>
        public DateTime AttemptedAt { get; set; } = DateTime.UtcNow;
    }
}
