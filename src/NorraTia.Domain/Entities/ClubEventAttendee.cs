/*
 * Records one user's RSVP to a club event, created confirmed with a guest count and later
 * cancelled or checked in.
 */
using System;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a member's RSVP to a club event
    /// </summary>
    public class ClubEventAttendee : BaseEntity
    {
        public Guid EventId { get; set; }
        public virtual ClubEvent Event { get; set; } = null!;
        
        public Guid UserId { get; set; }
        public virtual ApplicationUser User { get; set; } = null!;
        
        public RsvpStatus Status { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Defaults to 1 both here and in Create, and Create stores the given count unchanged.
        /// </summary>
        public int GuestCount { get; set; } = 1;
        public DateTime RsvpDate { get; set; }
        
        // Check-in
        public bool? Attended { get; set; }
        public DateTime? CheckInTime { get; set; }
        
        public static ClubEventAttendee Create(Guid eventId, Guid userId, int guestCount = 1)
        {
            return new ClubEventAttendee
            {
                EventId = eventId,
                UserId = userId,
                GuestCount = guestCount,
                Status = RsvpStatus.Confirmed,
                RsvpDate = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        public ClubEventAttendee() { }
        
        public void Cancel()
        {
            // Only the status changes; RsvpDate and any check-in data stay as they were.
            Status = RsvpStatus.Cancelled;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void CheckIn()
        {
            Attended = true;
            CheckInTime = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
