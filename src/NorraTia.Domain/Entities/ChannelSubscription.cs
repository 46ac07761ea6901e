using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Per-user subscription to a SystemNotificationChannel, with per-channel delivery preferences.
    /// </summary>
    public class ChannelSubscription
    {
        /// <summary>
        /// One row per (user, channel); uniqueness must come from an index.
        /// </summary>
        [Key]
        public int SubscriptionId { get; set; }

        /// <summary>
        /// Identity user key, with no navigation or length limit set here.
        /// </summary>
        public string UserId { get; set; } = null!;

        /// <summary>
        /// Required link to the channel subscribed to.
        /// </summary>
        public int ChannelId { get; set; }
        public SystemNotificationChannel Channel { get; set; } = null!;

        // ─── Delivery Preferences ───
        /// <summary>
        /// Whether InApp delivery is enabled for this subscription.
        /// </summary>
        public bool EnableInApp { get; set; } = true;

        /// <summary>
        /// Whether email delivery is enabled for this subscription.
        /// </summary>
        public bool EnableEmail { get; set; } = true;

        // ─── Diagnostics ───
        public DateTime SubscribedDate { get; set; } = DateTime.UtcNow;
    }
}
