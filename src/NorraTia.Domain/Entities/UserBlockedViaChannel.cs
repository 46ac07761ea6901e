using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Records that a user opted out of messaging via a specific chat channel (e.g., blocked the
    /// NorraTiaBot Telegram bot).
    /// </summary>
    public class UserBlockedViaChannel
    {
        /// <summary>
        /// One row per detection event, so the same user and platform may appear more than once.
        /// </summary>
        [Key]
        public int BlockedViaChannelId { get; set; }

        /// <summary>
        /// NorraTia UserId (AspNetUsers.Id) of the user whose channel binding was orphaned.
        /// </summary>
        public string UserId { get; set; } = null!;

        /// <summary>
        /// Chat platform whose binding was orphaned (Telegram, Teams, Discord, Slack, WhatsApp, etc.).
        /// </summary>
        public ChatPlatform Platform { get; set; }

        /// <summary>
        /// The provider-specific user/chat identifier as it was before the orphaning.
        /// </summary>
        public string? ExternalIdRemoved { get; set; }

        /// <summary>
        /// UTC time the block was noticed, not when the user actually blocked.
        /// </summary>
        public DateTime BlockedDetectedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Optional free-text cause.
        /// </summary>
        public string? BlockedReason { get; set; }
    }
}
