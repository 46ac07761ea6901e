/*
 * Models a museum event with a status lifecycle, a registration count, and optional timing,
 * location, insurance and visibility details. Create starts every event in Planned. Schedule,
 * Start and Complete each advance it exactly one step (Planned → Scheduled → InProgress →
 * Completed), and Cancel can end it from any state except Completed or Cancelled. AddRegistration
 * and RemoveRegistration keep RegisteredCount within Capacity and move the status between
 * Scheduled and SoldOut. Creation, scheduling, completion and cancellation record domain events
 * through AddDomainEvent, and every mutating method stamps UpdatedAt.
 */
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a museum event organized by a railway museum organization.
/// Events include excursions (passenger train rides), photo charters (special shoots with exclusive equipment access),
/// demonstration runs, and exhibitions.
/// </summary>
public class MuseumEvent : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Gets or sets the organization that owns this event.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public MuseumEventType Type { get; private set; }
    public string Title { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public DateTime EventDate { get; private set; }
    public DateTime? EndDate { get; private set; }
    public TimeSpan? StartTime { get; private set; }
    public TimeSpan? EndTime { get; private set; }
    public string? Venue { get; private set; }
    public string? DepartureLocation { get; private set; }
    public string? ArrivalLocation { get; private set; }

    // Capacity & Registration
    public int? Capacity { get; private set; }
    public int RegisteredCount { get; private set; }
    public bool RequiresRegistration { get; private set; }
    public DateTime? RegistrationDeadline { get; private set; }
    public decimal? RegistrationFee { get; private set; }

    // Photo Charter Specific
    public bool IsExclusive { get; private set; }
    public string? ExclusivityAgreement { get; private set; }
    public string AssignedEquipmentIds { get; private set; }
    public string OperatingCrew { get; private set; }

    // Insurance
    public bool RequiresInsurance { get; private set; }
    public string? InsurancePolicyNumber { get; private set; }
    public DateTime? InsuranceExpiryDate { get; private set; }
    public string? InsuranceCertificateUrl { get; private set; }

    // Safety
    public string? WeatherContingencyPlan { get; private set; }
    public string? SafetyBriefing { get; private set; }

    public EventStatus Status { get; private set; }
    public string? CancellationReason { get; private set; }
    public DateTime? CancellationDate { get; private set; }

    // Public Visibility
    public bool IsPubliclyVisible { get; private set; }
    public string? FeaturedImageUrl { get; private set; }

    public virtual Organization Organization { get; set; } = null!;

    /// <summary>
    /// System.Text.Json can use this private constructor, so deserialized events skip the checks
    /// and defaults in Create.
    /// </summary>
    [JsonConstructor]
    private MuseumEvent() { } // For EF Core

    public static MuseumEvent Create(
        Guid organizationId,
        MuseumEventType type,
        string title,
        DateTime eventDate,
        string? description = null)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Event title is required", nameof(title));
        // The comparison is against midnight UTC today, so any time on the current UTC date
        // passes. For example, at 15:00 UTC an eventDate of today at 09:00 is accepted, while
        // yesterday at 23:00 throws.
        if (eventDate < DateTime.UtcNow.Date)
            throw new ArgumentException("Event date cannot be in the past", nameof(eventDate));

        // Type-driven defaults apply only here: PhotoCharter events start exclusive, Excursion
        // events start requiring insurance, and every other type starts with neither.
        var museumEvent = new MuseumEvent
        {
            OrganizationId = organizationId,
            Type = type,
            Title = title,
            EventDate = eventDate,
            Description = description,
            Status = EventStatus.Planned,
            IsPubliclyVisible = true,
            RequiresRegistration = false,
            RegisteredCount = 0,
            IsExclusive = type == MuseumEventType.PhotoCharter, // Photo charters are exclusive by default
            RequiresInsurance = type == MuseumEventType.Excursion, // Public excursions require insurance
            CreatedAt = DateTime.UtcNow
        };

        // The created event is attached before the instance is returned, so it travels with the
        // entity from its first moment.
        museumEvent.AddDomainEvent(new MuseumEventCreatedEvent(museumEvent));
        return museumEvent;
    }

    /// <summary>
    /// All five values are replaced, so passing null clears EndDate or Description. Changing the
    /// type here leaves IsExclusive and RequiresInsurance as they were, because those defaults are
    /// set only in Create.
    /// </summary>
    public void UpdateDetails(
        string title,
        MuseumEventType type,
        DateTime eventDate,
        DateTime? endDate,
        string? description)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Event title is required", nameof(title));
        // An end date equal to the event date is allowed; only an earlier one throws.
        if (endDate.HasValue && endDate.Value < eventDate)
            throw new ArgumentException("End date cannot be before event date");

        Title = title;
        Type = type;
        EventDate = eventDate;
        EndDate = endDate;
        Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTimes(TimeSpan? startTime, TimeSpan? endTime)
    {
        // Times are compared only when both are supplied. For example, start 10:00 with end 09:00
        // throws, while start 10:00 with no end time is accepted.
        if (endTime.HasValue && startTime.HasValue && endTime.Value < startTime.Value)
            throw new ArgumentException("End time cannot be before start time");

        StartTime = startTime;
        EndTime = endTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// All three locations are overwritten, so any argument left null clears that value.
    /// </summary>
    public void SetLocation(string? venue, string? departureLocation = null, string? arrivalLocation = null)
    {
        Venue = venue;
        DepartureLocation = departureLocation;
        ArrivalLocation = arrivalLocation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRegistrationRequirements(
        bool requiresRegistration,
        int? capacity = null,
        DateTime? registrationDeadline = null,
        decimal? registrationFee = null)
    {
        // A null capacity means no limit. Otherwise the capacity must be positive and at least the
        // current count; for example, with 30 registered, a capacity of 25 throws and a capacity
        // of 30 is accepted.
        if (capacity.HasValue && capacity.Value <= 0)
            throw new ArgumentException("Capacity must be greater than zero", nameof(capacity));
        if (capacity.HasValue && RegisteredCount > capacity.Value)
            throw new ArgumentException("Cannot reduce capacity below current registrations");

        RequiresRegistration = requiresRegistration;
        Capacity = capacity;
        RegistrationDeadline = registrationDeadline;
        RegistrationFee = registrationFee;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The capacity check runs before the status checks, so a full event reports "at capacity" even
    /// when it is also cancelled or completed. The registration deadline is not checked here.
    /// </summary>
    public void AddRegistration()
    {
        if (Capacity.HasValue && RegisteredCount >= Capacity.Value)
            throw new InvalidOperationException("Event is at capacity");
        if (Status == EventStatus.Cancelled)
            throw new InvalidOperationException("Cannot register for cancelled event");
        if (Status == EventStatus.Completed)
            throw new InvalidOperationException("Cannot register for completed event");

        // Only a Scheduled event switches to SoldOut. A Planned or InProgress event that fills up
        // keeps its status, though further calls still fail the capacity check. For example, with
        // Capacity 2 and a count of 1 on a Scheduled event, one more call gives a count of 2 and
        // the status SoldOut.
        RegisteredCount++;

        // Auto-update status to SoldOut if at capacity
        if (Capacity.HasValue && RegisteredCount >= Capacity.Value && Status == EventStatus.Scheduled)
            Status = EventStatus.SoldOut;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// No status is checked here, so registrations can be removed from cancelled or completed
    /// events. A SoldOut event always returns to Scheduled after any removal.
    /// </summary>
    public void RemoveRegistration()
    {
        if (RegisteredCount <= 0)
            throw new InvalidOperationException("No registrations to remove");

        RegisteredCount--;

        // Auto-update status from SoldOut if needed
        if (Status == EventStatus.SoldOut)
            Status = EventStatus.Scheduled;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike AddRegistration, this also consults the deadline against the current UTC time. For
    /// example, with a deadline of 12:00, a call at 12:01 returns false.
    /// </summary>
    public bool CanAcceptRegistration()
    {
        if (Status == EventStatus.Cancelled || Status == EventStatus.Completed)
            return false;
        if (Capacity.HasValue && RegisteredCount >= Capacity.Value)
            return false;
        if (RegistrationDeadline.HasValue && DateTime.UtcNow > RegistrationDeadline.Value)
            return false;
        return true;
    }

    /// <summary>
    /// All three insurance fields are replaced, so a null certificateUrl clears any certificate
    /// stored earlier.
    /// </summary>
    public void SetInsurance(string policyNumber, DateTime expiryDate, string? certificateUrl = null)
    {
        if (string.IsNullOrWhiteSpace(policyNumber))
            throw new ArgumentException("Insurance policy number is required", nameof(policyNumber));

        InsurancePolicyNumber = policyNumber;
        InsuranceExpiryDate = expiryDate;
        InsuranceCertificateUrl = certificateUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// This is the only path into Scheduled, which is also the state that AddRegistration can turn
    /// into SoldOut.
    /// </summary>
    public void Schedule()
    {
        if (Status != EventStatus.Planned)
            throw new InvalidOperationException("Only planned events can be scheduled");

        Status = EventStatus.Scheduled;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new MuseumEventScheduledEvent(this));
    }

    /// <summary>
    /// Unlike the other transitions, starting an event records no domain event.
    /// </summary>
    public void Start()
    {
        if (Status != EventStatus.Scheduled)
            throw new InvalidOperationException("Only scheduled events can be started");

        Status = EventStatus.InProgress;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete()
    {
        if (Status != EventStatus.InProgress)
            throw new InvalidOperationException("Only in-progress events can be completed");

        Status = EventStatus.Completed;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new MuseumEventCompletedEvent(this));
    }

    /// <summary>
    /// The reason is stored without validation. RegisteredCount is not reset; its current value is
    /// passed on as AffectedRegistrations.
    /// </summary>
    public void Cancel(string reason)
    {
        if (Status == EventStatus.Completed)
            throw new InvalidOperationException("Cannot cancel completed event");
        if (Status == EventStatus.Cancelled)
            throw new InvalidOperationException("Event is already cancelled");

        Status = EventStatus.Cancelled;
        CancellationReason = reason;
        CancellationDate = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new MuseumEventCancelledEvent(this, RegisteredCount));
    }

    /// <summary>
    /// A null image keeps the existing FeaturedImageUrl, while the visibility flag is always
    /// overwritten.
    /// </summary>
    public void SetPublicVisibility(bool isVisible, string? featuredImageUrl = null)
    {
        IsPubliclyVisible = isVisible;
        if (featuredImageUrl != null)
            FeaturedImageUrl = featuredImageUrl;

        UpdatedAt = DateTime.UtcNow;
    }
}

// Domain Events
public class MuseumEventCreatedEvent : IDomainEvent
{
    public MuseumEvent Event { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// Each event class stamps OccurredAt with the UTC time of construction and holds the entity by
    /// reference, so a handler reads the entity's state at handling time rather than at raise time.
    /// </summary>
    public MuseumEventCreatedEvent(MuseumEvent @event)
    {
        Event = @event;
        OccurredAt = DateTime.UtcNow;
    }
}

public class MuseumEventScheduledEvent : IDomainEvent
{
    public MuseumEvent Event { get; }
    public DateTime OccurredAt { get; }

    public MuseumEventScheduledEvent(MuseumEvent @event)
    {
        Event = @event;
        OccurredAt = DateTime.UtcNow;
    }
}

public class MuseumEventCompletedEvent : IDomainEvent
{
    public MuseumEvent Event { get; }
    public DateTime OccurredAt { get; }

    public MuseumEventCompletedEvent(MuseumEvent @event)
    {
        Event = @event;
        OccurredAt = DateTime.UtcNow;
    }
}

public class MuseumEventCancelledEvent : IDomainEvent
{
    public MuseumEvent Event { get; }
    /// <summary>
    /// This is copied as an int when Cancel runs, so it keeps the count from the moment of
    /// cancellation.
    /// </summary>
    public int AffectedRegistrations { get; }
    public DateTime OccurredAt { get; }

    public MuseumEventCancelledEvent(MuseumEvent @event, int affectedRegistrations)
    {
        Event = @event;
        AffectedRegistrations = affectedRegistrations;
        OccurredAt = DateTime.UtcNow;
    }
}
