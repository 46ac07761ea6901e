using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Per-(notification, channel) work item with own lifecycle.
    /// Status values: Pending, Delivered, Failed.
    /// </summary>
    [Table("NotificationJobs")]
    public class NotificationJob
    {
        /// <summary>
        /// One row per (notification, channel); duplicates would deliver the same message twice.
        /// </summary>
        [Key]
        public int JobId { get; set; }

        /// <summary>
        /// Required link to the notification being delivered on this channel.
        /// </summary>
        public int NotificationId { get; set; }
        public Notification Notification { get; set; } = null!;

        /// <summary>NotificationChannels flag: InApp, Push, Email, Telegram, etc.</summary>
        [Required, MaxLength(20)]
        public string Channel { get; set; } = null!;

        /// <summary>Provider used at dispatch time. Snapshot for historical attempts log.</summary>
        public int? ProviderId { get; set; }

        /// <summary>Pending / Delivered / Failed.</summary>
        [Required, MaxLength(20)]
        public string Status { get; set; } = "Pending";

        /// <summary>
        /// Null until Status becomes Delivered.
        /// </summary>
        public DateTime? DeliveredAt { get; set; }

        /// <summary>Suppress other copies after this one is delivered? Per-channel user preference snapshot.</summary>
        public bool SuppressOtherChannelsOnDelivery { get; set; }

        /// <summary>
        /// Whether this job was suppressed because the notification was read on another channel.
        /// </summary>
        public bool SuppressedByOtherChannelRead { get; set; }
    }
}
