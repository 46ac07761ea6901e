using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Schedule reference used by delivery. A NotificationChannelPreference
    /// can point at a NotificationSchedule for advanced delivery timing.
    ///
    /// Slots JSON shape:
    /// [{ dayOfWeek: 0-6, startMinutes: 0-1440, endMinutes: 0-1440, tz: "Etc/UTC" }]
    /// </summary>
    [Table("NotificationSchedules")]
    public class NotificationSchedule
    {
        /// <summary>
        /// Owned by one user; preferences from other users should not point at this schedule.
        /// </summary>
        [Key]
        public int ScheduleId { get; set; }

        /// <summary>
        /// Identity-sized user key, with no navigation to the user.
        /// </summary>
        [Required, MaxLength(450)]
        public string UserId { get; set; } = null!;

        /// <summary>
        /// User-chosen label that plays no part in matching.
        /// </summary>
        [Required, MaxLength(200)]
        public string Name { get; set; } = null!;

        /// <summary>Default IANA timezone for slots that don't specify a tz.</summary>
        [Required, MaxLength(64)]
        public string DefaultTimezone { get; set; } = "Etc/UTC";

        /// <summary>JSON array of slots. Each entry: { dayOfWeek, startMinutes, endMinutes, tz }.</summary>
        public string? SlotsJson { get; set; }

        /// <summary>JSON array of ISO-8601 dates, e.g. ["2026-12-25", "2027-01-01"].</summary>
        public string? ExceptionsJson { get; set; }

        /// <summary>
        /// UTC creation time; ModifiedDate stays null until the first edit.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedDate { get; set; }
    }
}
