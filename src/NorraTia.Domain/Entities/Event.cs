/*
 * Models a tenant-scoped railroad event whose properties are changed only through its own methods,
 * except OrganizationId and Organization. Create validates the title, stamps CreatedAt and raises
 * a creation domain event, while each update method stamps UpdatedAt with the current UTC time.
 * The three domain event classes at the end each carry the Event instance and the UTC time at
 * which they were constructed.
 */
using NorraTia.SharedKernel;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an event or meet for a railroad organization
/// </summary>
public class Event : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Unlike the other scalar properties, this has a public setter, so code outside this class can
    /// reassign the owning organization.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string Title { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public DateTime StartDate { get; private set; }
    public DateTime? EndDate { get; private set; }
    public string? Location { get; private set; }
    public bool IsPublic { get; private set; } = true;
    public string? Slug { get; private set; }
    public string? Status { get; private set; }
    public Guid? ArchivedScanSessionId { get; private set; }
    public virtual QrScan? ArchivedScanSession { get; private set; }

    public virtual Organization Organization { get; set; } = null!;

    /// <summary>
    /// Private, so callers outside the class must go through Create, while the JSON serializer can
    /// still build instances.
    /// </summary>
    [JsonConstructor]
    private Event() { }

    /// <summary>
    /// Unlike UpdateDetails, does not trim or check OrganizationId; new events start public and
    /// raise EventCreatedEvent.
    /// </summary>
    public static Event Create(Guid organizationId, string title, DateTime startDate)
    {
        // Whitespace-only titles are rejected, but a title with surrounding spaces is stored
        // exactly as given.
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        var evt = new Event
        {
            OrganizationId = organizationId,
            Title = title,
            StartDate = startDate,
            IsPublic = true,
            CreatedAt = DateTime.UtcNow
        };

        // Raised only after every field is assigned. The domain event holds a reference to evt, so
        // later changes to the entity are visible through it.
        evt.AddDomainEvent(new EventCreatedEvent(evt));
        return evt;
    }

    public void UpdateDetails(string title, string? description, DateTime startDate,
        DateTime? endDate, string? location)
    {
        // Both checks run before any assignment, so a rejected call leaves the entity unchanged.
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        // An equal end and start date is allowed; a missing end date is never checked.
        if (endDate.HasValue && endDate.Value < startDate)
            throw new ArgumentException("End date cannot be before start date");

        // Every field is overwritten, so passing null for description or location clears the
        // stored value.
        Title = title;
        Description = description;
        StartDate = startDate;
        EndDate = endDate;
        Location = location;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// UpdatedAt is stamped even when the new value equals the current one.
    /// </summary>
    public void SetPublic(bool isPublic)
    {
        IsPublic = isPublic;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// No validation; null clears the location.
    /// </summary>
    public void UpdateLocation(string? location)
    {
        Location = location;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Same date rule as UpdateDetails, but leaves the title and other details untouched.
    /// </summary>
    public void UpdateDates(DateTime startDate, DateTime? endDate)
    {
        // For example, an end one day before the start throws, while a null end date always
        // passes.
        if (endDate.HasValue && endDate.Value < startDate)
            throw new ArgumentException("End date cannot be before start date");

        StartDate = startDate;
        EndDate = endDate;
        UpdatedAt = DateTime.UtcNow;
    }
}

// Domain Events
public class EventCreatedEvent : IDomainEvent
{
    public Event Event { get; }
    public DateTime OccurredAt { get; }
    /// <summary>
    /// OccurredAt is read separately from CreatedAt in Create, so the two timestamps may differ
    /// slightly.
    /// </summary>
    public EventCreatedEvent(Event evt) { Event = evt; OccurredAt = DateTime.UtcNow; }
}

public class EventPublishedEvent : IDomainEvent
{
    public Event Event { get; }
    public DateTime OccurredAt { get; }
    public EventPublishedEvent(Event evt) { Event = evt; OccurredAt = DateTime.UtcNow; }
}

public class EventDeletedEvent : IDomainEvent
{
    public Event Event { get; }
    public DateTime OccurredAt { get; }
    public EventDeletedEvent(Event evt) { Event = evt; OccurredAt = DateTime.UtcNow; }
}
