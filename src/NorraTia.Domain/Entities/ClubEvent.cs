/*
 * Describes one club event: who organizes it, what it is and when, where it takes place or its
 * online link, and its attendance limit and cost. Create sets only the core fields and leaves
 * location, limits and flags at their defaults for the caller to fill through the public setters.
 * Cancel records a cancellation, and IsUpcoming and IsFull are worked out on each read.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents an event created by a club/railfan organization
    /// </summary>
    public class ClubEvent : BaseEntity, ITenantEntity
    {
        // Basic Information
        public Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; set; } = null!;
        
        public Guid OrganizerId { get; set; }
        public virtual ApplicationUser Organizer { get; set; } = null!;
        
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public EventType EventType { get; set; }
        
        // Location & Timing
        public DateTime StartDateTime { get; set; }
        /// <summary>
        /// EndDateTime may be null, and nothing here checks that it falls after StartDateTime.
        /// </summary>
        public DateTime? EndDateTime { get; set; }
        public bool IsAllDay { get; set; }
        
        public string? LocationName { get; set; }
        public string? Address { get; set; }
        public string? City { get; set; }
        public string? StateProvince { get; set; }
        public string? PostalCode { get; set; }
        public string? VirtualMeetingUrl { get; set; }
        
        // RSVP & Attendance
        public int? MaxAttendees { get; set; }
        public decimal? Cost { get; set; }
        public bool MembersOnly { get; set; }
        public bool RequiresRsvp { get; set; }
        /// <summary>
        /// AttendeeCount is a stored number that no method here updates from Attendees; IsFull
        /// reads it as it stands.
        /// </summary>
        public int AttendeeCount { get; set; }
        
        // Status
        public bool IsCancelled { get; set; }
        public string? CancellationReason { get; set; }
        
        // Media
        public string? FeaturedImageUrl { get; set; }
        
        // RSVPs
        public virtual ICollection<ClubEventAttendee> Attendees { get; set; } = new List<ClubEventAttendee>();
        
        public static ClubEvent Create(Guid organizationId, Guid organizerId, string title, string description, DateTime startDateTime, EventType eventType = EventType.ClubMeeting)
        {
            return new ClubEvent
            {
                OrganizationId = organizationId,
                OrganizerId = organizerId,
                Title = title,
                Description = description,
                StartDateTime = startDateTime,
                EventType = eventType,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        public ClubEvent() { }
        
        public void Cancel(string reason)
        {
            IsCancelled = true;
            CancellationReason = reason;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Compared with DateTime.UtcNow, so StartDateTime must be in UTC for this to hold; a
        /// cancelled event is never upcoming, however far ahead it starts.
        /// </summary>
        public bool IsUpcoming => StartDateTime > DateTime.UtcNow && !IsCancelled;
        /// <summary>
        /// With MaxAttendees null the event is never full; with a limit of 20, IsFull turns true
        /// once AttendeeCount reaches 20.
        /// </summary>
        public bool IsFull => MaxAttendees.HasValue && AttendeeCount >= MaxAttendees.Value;
    }
}
