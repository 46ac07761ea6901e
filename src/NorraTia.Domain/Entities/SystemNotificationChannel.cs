using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// A publishable feed that users can subscribe to for notifications.
    /// Examples: "NorraTia Announcements", "Certification NEWS", etc.
    /// </summary>
    public class SystemNotificationChannel
    {
        /// <summary>
        /// Slug is the public key in URLs, so changing it breaks existing links.
        /// </summary>
        [Key]
        public int ChannelId { get; set; }

        /// <summary>
        /// URL-safe slug for /channel/{slug} paths (e.g. "platform-announcements", "certifications-news")
        /// </summary>
        [Required, MaxLength(100)]
        public string Slug { get; set; } = null!;

        /// <summary>
        /// Human-readable name (e.g. "NorraTia Announcements", "Certification NEWS")
        /// </summary>
        [Required, MaxLength(200)]
        public string Name { get; set; } = null!;

        /// <summary>
        /// Description of what this channel is for
        /// </summary>
        [MaxLength(1000)]
        public string? Description { get; set; }

        /// <summary>
        /// Account Id that owns this channel (null for platform-wide channels)
        /// </summary>
        public int? OwnerAccountId { get; set; }

        // ─── Visibility & Control ───
        /// <summary>
        /// If false, channel is hidden from all users
        /// </summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// If false, only Owner and Admin membership roles can subscribe
        /// </summary>
        public bool AllowSubscriptions { get; set; } = true;

        /// <summary>
        /// Category this channel belongs to
        /// </summary>
        [MaxLength(50)]
        public string Category { get; set; } = "Announcement";

        // ─── Diagnostics ───
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // ─── Navigation ───
        public List<ChannelSubscription> Subscriptions { get; set; } = new();
    }

    /// <summary>
    /// A chat channel reference attached to a SystemNotificationChannel. One row per
    /// platform for which the channel has been configured to receive broadcasts.
    /// </summary>
    public class ChatChannel
    {
        /// <summary>
        /// One row per platform per channel, as the summary states; the attributes do not enforce
        /// it.
        /// </summary>
        [Key]
        public int ChatChannelId { get; set; }

        /// <summary>
        /// Owning SystemNotificationChannel.
        /// </summary>
        public int ChannelId { get; set; }
        /// <summary>
        /// Required owner; each reference belongs to exactly one channel.
        /// </summary>
        public SystemNotificationChannel Channel { get; set; } = null!;

        /// <summary>
        /// Chat platform this reference belongs to.
        /// </summary>
        public ChatPlatform Platform { get; set; }

        /// <summary>
        /// Opaque provider-specific reference, e.g. a chat id, a channel/recipient id
        /// or a serialized conversation reference.
        /// </summary>
        [Required, MaxLength(2000)]
        public string ExternalKey { get; set; } = null!;

        /// <summary>Whether this platform is enabled.</summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// UTC time the reference was attached.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    }
}
