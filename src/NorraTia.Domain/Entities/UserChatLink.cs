using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Links a NorraTia user's external account (e.g. Telegram @username) to their account
    /// so platform notifications can be delivered via their preferred channel.
    /// </summary>
    public class UserChatLink
    {
        /// <summary>
        /// A user can hold links on several platforms.
        /// </summary>
        [Key]
        public int ChatLinkId { get; set; }

        /// <summary>
        /// Identity user key for the linked account.
        /// </summary>
        public string UserId { get; set; } = null!;

        /// <summary>Chat platform (Telegram, Teams, Discord, Slack, WhatsApp, etc.)</summary>
        public ChatPlatform Platform { get; set; }

        /// <summary>
        /// Provider-specific user/chat identifier:
        ///   Telegram → ChatId (numeric) or Username (@handle)
        ///   Microsoft Teams → AadObjectId
        ///   Discord → snowflake user id
        ///   Slack/WhatsApp/Signal/iMessage/Matrix → provider-specific id
        /// </summary>
        [Required, MaxLength(450)]
        public string ExternalUserId { get; set; } = null!;

        /// <summary>
        /// Optional friendly display name from the provider.
        /// </summary>
        [MaxLength(256)]
        public string? ExternalDisplayName { get; set; }

        /// <summary>
        /// Stays false until the code has been confirmed; unverified links should not receive
        /// deliveries.
        /// </summary>
        public bool IsVerified { get; set; } = false;

        /// <summary>
        /// Short-lived verification code sent to the user for manual linking.
        /// </summary>
        [MaxLength(20)]
        public string? VerificationCode { get; set; }

        /// <summary>
        /// The code is valid only before this UTC time; a null expiry leaves the code's lifetime
        /// unbounded by this field.
        /// </summary>
        public DateTime? VerificationExpiresAt { get; set; }
        /// <summary>
        /// Set on successful verification.
        /// </summary>
        public DateTime? VerifiedAt { get; set; }
        /// <summary>
        /// UTC time the link row was created.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        /// <summary>Serialized Bot Framework ConversationReference for proactive delivery. NULL for non-Teams.</summary>
        [Column(TypeName = "nvarchar(max)")]
        public string? ConversationReferenceJson { get; set; }
    }
}
