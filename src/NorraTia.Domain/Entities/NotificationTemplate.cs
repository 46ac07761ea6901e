using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Per-kind template registry, one row per (Kind, Channel).
    /// </summary>
    public class NotificationTemplate
    {
        /// <summary>
        /// The summary puts one row per (Kind, Channel); nothing in the attributes enforces it.
        /// </summary>
        [Key]
        public int TemplateId { get; set; }

        /// <summary>PlatformNotificationKind string id.</summary>
        [Required, MaxLength(100)]
        public string Kind { get; set; } = null!;

        /// <summary>NotificationChannels — one of: InApp, Push, Email, Sms, Telegram, Webhook.</summary>
        [Required, MaxLength(20)]
        public string Channel { get; set; } = null!;

        /// <summary>Subject line (email/Telegram), SMS body, or title (push/InApp).</summary>
        [Required, MaxLength(200)]
        public string Subject { get; set; } = null!;

        /// <summary>Razor template content, or an inline Razor expression for SMS/Telegram.</summary>
        [Required]
        public string BodyTemplate { get; set; } = null!;

        /// <summary>PlainText | HTML | Markdown.</summary>
        [MaxLength(20)]
        public string? BodyFormat { get; set; }

        /// <summary>JSON list of action styles, e.g. "primary", "secondary", "danger".</summary>
        public string? ActionsJson { get; set; }

        /// <summary>
        /// Optional JSON schema for the custom data a template expects.
        /// </summary>
        public string? CustomDataSchemaJson { get; set; }

        /// <summary>
        /// Defaults to true, so a new template is visible unless this is turned off.
        /// </summary>
        public bool VisibleToUser { get; set; } = true;

        /// <summary>
        /// Defaults to false, which marks rows as admin-created.
        /// </summary>
        public bool IsSystemProvided { get; set; }

        /// <summary>
        /// Starts at 1 and is not raised automatically on edit.
        /// </summary>
        public int CurrentVersion { get; set; } = 1;
        /// <summary>
        /// Null means the template has not been published.
        /// </summary>
        public DateTime? PublishedAt { get; set; }
    }
}
