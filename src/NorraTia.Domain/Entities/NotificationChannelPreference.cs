using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Channel-granular notification preference.
    ///
    /// One row per (UserId, Category, Kind, Channel). Set null on Kind for a
    /// category-wide default.
    /// </summary>
    public class NotificationChannelPreference
    {
        /// <summary>
        /// Uniqueness of (UserId, Category, Kind, Channel) is not enforced by these attributes, and
        /// null Kind rows need care in any unique index.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Sized to the Identity key length; this entity has no navigation to the user.
        /// </summary>
        [Required, MaxLength(450)]
        public string UserId { get; set; } = null!;

        /// <summary>NotificationCategory as string. One of: System / Social / Marketplace / Inventory / Club / Security / General</summary>
        [Required, MaxLength(50)]
        public string Category { get; set; } = null!;

        /// <summary>PlatformNotificationKind string id. Null = applies to the whole category.</summary>
        [MaxLength(100)]
        public string? Kind { get; set; }

        /// <summary>NotificationChannels flag name.</summary>
        [Required, MaxLength(20)]
        public string Channel { get; set; } = null!;

        /// <summary>
        /// Defaults to false, so a new row opts out unless Enabled is set.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>NotificationFrequency enum name.</summary>
        [MaxLength(20)]
        public string Frequency { get; set; } = "Instant";

        /// <summary>Only fire if priority >= this.</summary>
        [MaxLength(20)]
        public string? MinimumPriority { get; set; }

        // ─── Quiet Hours ───
        public bool QuietHoursEnabled { get; set; }
        /// <summary>
        /// Start later than End describes a window that wraps past midnight, for example 22:00 to
        /// 07:00.
        /// </summary>
        public TimeSpan? QuietHoursStart { get; set; }
        public TimeSpan? QuietHoursEnd { get; set; }
        /// <summary>
        /// When true, Start and End are read in the user's zone rather than UTC.
        /// </summary>
        public bool QuietHoursConfiguredInUserLocalTime { get; set; } = true;
        /// <summary>
        /// Defaults to true, so critical kinds still reach the user during quiet hours unless this
        /// is turned off.
        /// </summary>
        public bool CriticalKindsIgnoreQuietHours { get; set; } = true;

        // ─── Schedule ───
        public int? ScheduleId { get; set; }
        /// <summary>
        /// Optional; with no schedule, only quiet hours and frequency apply.
        /// </summary>
        public NotificationSchedule? Schedule { get; set; }

        /// <summary>
        /// JSON rollup descriptor: { windowUnit: "hour"|"day", windowCount: int, minCount: int, bypassForImportant: bool }
        /// </summary>
        public string? RollupConfigJson { get; set; }

        /// <summary>
        /// UTC creation time; ModifiedDate stays null until the first edit.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedDate { get; set; }

        /// <summary>
        /// Concurrency token: a save against a stale RowVersion raises a concurrency exception
        /// instead of overwriting the other writer's change.
        /// </summary>
        [Timestamp]
        public byte[]? RowVersion { get; set; }
    }
}
