namespace NorraTia.Domain.Enums;

/// <summary>
/// Lifecycle status of an event.
/// </summary>
public enum EventStatus
{
    /// <summary>Event is created as a draft and not yet published.</summary>
    Planned = 0,

    /// <summary>Event is published and visible to attendees.</summary>
    Scheduled = 1,

    /// <summary>Event is currently occurring.</summary>
    InProgress = 2,

    /// <summary>Event has finished successfully.</summary>
    Completed = 3,

    /// <summary>Event was cancelled before completion.</summary>
    Cancelled = 4,

    /// <summary>Event was postponed to a later date.</summary>
    Postponed = 5,

    /// <summary>Event is sold out and not accepting further registrations.</summary>
    SoldOut = 6
}
