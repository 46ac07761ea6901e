using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Admin-registered catalog of notification kinds.
    /// Source of truth for "what can be delivered, on which channels, with what name."
    /// </summary>
    public class PlatformNotificationKind
    {
        /// <summary>
        /// Surrogate key; the business key is KindId.
        /// </summary>
        [Key]
        public int PlatformNotificationKindId { get; set; }

        /// <summary>Stable string id, e.g. "security.login_failed_burst", "inventory.item_added".</summary>
        [Required, MaxLength(100)]
        public string KindId { get; set; } = null!;

        /// <summary>NotificationCategory string (must match NotificationCategory enum name).</summary>
        [Required, MaxLength(50)]
        public string Category { get; set; } = null!;

        /// <summary>Human-readable default name displayed to users who haven't customized.</summary>
        [Required, MaxLength(200)]
        public string DefaultName { get; set; } = null!;

        /// <summary>
        /// Optional longer text shown beside DefaultName.
        /// </summary>
        public string? DefaultDescription { get; set; }

        /// <summary>
        /// JSON list of NotificationChannels flags this kind supports, e.g. "[\"InApp\",\"Push\",\"Email\"]".
        /// </summary>
        public string? SupportedChannelsJson { get; set; }

        /// <summary>NotificationPriority enum name.</summary>
        [MaxLength(20)]
        public string DefaultPriority { get; set; } = "Normal";

        /// <summary>Whether end-users can toggle preferences for this kind (e.g. auth kinds are non-overridable).</summary>
        public bool IsUserOverridable { get; set; } = true;

        /// <summary>System-provided kinds can't be deleted by admins.</summary>
        public bool IsSystemProvided { get; set; }

        /// <summary>If false, kind is hidden from end-user preference UIs (internal-only).</summary>
        public bool VisibleToUser { get; set; } = true;
    }
}
