/*
 * Holds a waitlist entry linking a member to a rolling stock item in an organization, as plain
 * settable properties with no behavior. Position, Status and the notification and expiration times
 * are all set by callers. MemberId is a string defaulting to empty, not a Guid like the other
 * keys.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities
{
    public class LoanWaitlist
    {
        public Guid Id { get; set; }
        public Guid RollingStockId { get; set; }
        public Guid OrganizationId { get; set; }
        public string MemberId { get; set; } = string.Empty;
        public DateTime DateAdded { get; set; }
        public int Position { get; set; }
        public LoanWaitlistStatus Status { get; set; }
        public DateTime? NotificationSent { get; set; }
        public DateTime? ExpirationDate { get; set; }

        // Navigation properties
        public virtual RollingStock RollingStock { get; set; }
        public virtual Organization Organization { get; set; }
    }
}
