/*
 * Models an event on a public railroad page and the RSVPs made to it. An event starts unpublished
 * and not cancelled, and Publish and Cancel then change that state. Its computed properties
 * compare StartDateTime with the current UTC time and count confirmed RSVPs against MaxAttendees.
 * An RSVP, made by a member or by a guest with a name and email, starts as Confirmed with a
 * generated confirmation code, and can later be cancelled or checked in.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class PublicPageEvent : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    /// <summary>
    /// Event Details
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public EventType Type { get; set; }

    /// <summary>
    /// Event Timing
    /// </summary>
    public DateTime StartDateTime { get; set; }
    public DateTime? EndDateTime { get; set; }
    public bool IsAllDay { get; set; }

    /// <summary>
    /// Location
    /// </summary>
    public string? LocationName { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? StateProvince { get; set; }
    public string? PostalCode { get; set; }
    public string? VirtualMeetingUrl { get; set; }

    /// <summary>
    /// Capacity and Registration
    /// </summary>
    public int? MaxAttendees { get; set; }
    public bool RequiresRsvp { get; set; }
    public DateTime? RsvpDeadline { get; set; }
    public decimal? Cost { get; set; }

    /// <summary>
    /// Additional Details
    /// </summary>
    public string? SpecialInstructions { get; set; }
    public bool IsPublished { get; set; }
    public bool IsCancelled { get; set; }
    public string? CancellationReason { get; set; }

    /// <summary>
    /// Media
    /// </summary>
    public string? FeaturedImageUrl { get; set; }

    /// <summary>
    /// Tags (JSON)
    /// </summary>
    public string? Tags { get; set; }

    /// <summary>
    /// RSVPs
    /// </summary>
    public virtual ICollection<PublicPageEventRsvp> Rsvps { get; set; } = new List<PublicPageEventRsvp>();

    /// <summary>
    /// Only the required details are set. Location, capacity, RSVP rules and EndDateTime keep their
    /// defaults, so MaxAttendees is null and IsFull stays false until a limit is assigned.
    /// </summary>
    public static PublicPageEvent Create(
        Guid publicRailroadPageId,
        string title,
        string description,
        EventType type,
        DateTime startDateTime)
    {
        return new PublicPageEvent
        {
            PublicRailroadPageId = publicRailroadPageId,
            Title = title,
            Description = description,
            Type = type,
            StartDateTime = startDateTime,
            IsPublished = false,
            IsCancelled = false,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Publish()
    {
        IsPublished = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// IsPublished is left as it was, so a published event stays published, with IsCancelled true
    /// and the reason stored.
    /// </summary>
    public void Cancel(string reason)
    {
        IsCancelled = true;
        CancellationReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The two checks differ: IsUpcoming leaves out cancelled events, while IsPast ignores
    /// cancellation. So a cancelled event starting tomorrow is neither upcoming nor past, and a
    /// cancelled event that started yesterday is past.
    /// </summary>
    public bool IsUpcoming => StartDateTime > DateTime.UtcNow && !IsCancelled;
    public bool IsPast => StartDateTime <= DateTime.UtcNow;

    /// <summary>
    /// Counts only the RSVPs in the collection whose Status is Confirmed, one per RSVP whatever its
    /// NumberOfGuests. A null collection gives 0.
    /// </summary>
    public int GetRsvpCount()
    {
        return Rsvps?.Count(r => r.Status == RsvpStatus.Confirmed) ?? 0;
    }

    /// <summary>
    /// A null MaxAttendees means no limit. Example: with MaxAttendees 10, ten confirmed RSVPs of 3
    /// guests each make the event full, while nine confirmed RSVPs plus any number of cancelled
    /// ones do not. A limit of 0 is full at once.
    /// </summary>
    public bool IsFull => MaxAttendees.HasValue && GetRsvpCount() >= MaxAttendees.Value;
}

/// <summary>
/// Each RSVP belongs to one event through PublicPageEventId. Members are identified by UserId;
/// guests are identified by Name and Email, with UserId left null.
/// </summary>
public class PublicPageEventRsvp : BaseEntity
{
    public Guid PublicPageEventId { get; set; }
    public virtual PublicPageEvent Event { get; set; } = null!;

    public Guid? UserId { get; set; }
    public virtual Domain.Identity.ApplicationUser? User { get; set; }

    /// <summary>
    /// For non-members
    /// </summary>
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }

    /// <summary>
    /// RSVP Details
    /// </summary>
    public int NumberOfGuests { get; set; } = 1;
    public RsvpStatus Status { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Both factory methods fill this with GenerateConfirmationCode.
    /// </summary>
    public string ConfirmationCode { get; set; } = string.Empty;
    public DateTime RsvpDate { get; set; }
    public bool ReminderSent { get; set; }

    /// <summary>
    /// Attendance
    /// </summary>
    public bool? Attended { get; set; }
    public DateTime? CheckInTime { get; set; }

    /// <summary>
    /// Both factories start an RSVP as Confirmed, so it counts toward the event's RSVP count at
    /// once. Neither factory looks at IsFull, IsCancelled or RsvpDeadline.
    /// </summary>
    public static PublicPageEventRsvp CreateForUser(
        Guid eventId,
        Guid userId,
        int numberOfGuests = 1)
    {
        return new PublicPageEventRsvp
        {
            PublicPageEventId = eventId,
            UserId = userId,
            NumberOfGuests = numberOfGuests,
            Status = RsvpStatus.Confirmed,
            RsvpDate = DateTime.UtcNow,
            ConfirmationCode = GenerateConfirmationCode(),
            CreatedAt = DateTime.UtcNow
        };
    }

    public static PublicPageEventRsvp CreateAnonymous(
        Guid eventId,
        string name,
        string email,
        int numberOfGuests = 1)
    {
        return new PublicPageEventRsvp
        {
            PublicPageEventId = eventId,
            Name = name,
            Email = email,
            NumberOfGuests = numberOfGuests,
            Status = RsvpStatus.Confirmed,
            RsvpDate = DateTime.UtcNow,
            ConfirmationCode = GenerateConfirmationCode(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A cancelled RSVP drops out of GetRsvpCount, which can bring an event back below
    /// MaxAttendees.
    /// </summary>
    public void Cancel()
    {
        Status = RsvpStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets attendance and check-in time whatever the RSVP's Status is.
    /// </summary>
    public void CheckIn()
    {
        Attended = true;
        CheckInTime = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    private static string GenerateConfirmationCode()
    {
        // Takes the first 8 of the 32 hex digits of a new GUID in N format and uppercases them.
        // The result is an 11-character code: RSV followed by 8 characters from 0-9 and A-F.
        // Uniqueness is not checked here.
        return "RSV" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
    }
}
