/*
 * Models a museum exhibit: name, description, dates, status, the list of item IDs it shows, notes
 * and a thumbnail. Create and Update require a name and reject an end date before the start date.
 * The item methods keep ItemIds free of duplicates. Status changes through Publish, Schedule,
 * Archive, ReturnToDraft and UpdateStatus. Create, Publish and Archive also add domain events that
 * hold a reference to the exhibit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.SharedKernel;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a curated exhibit in a museum
/// </summary>
public class Exhibit : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The organization (museum) that owns this exhibit
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The museum organization (for backward compatibility, same as OrganizationId)
    /// </summary>
    public Guid MuseumId { get; private set; }

    /// <summary>
    /// Exhibit name/title
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Detailed description
    /// </summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>
    /// Current status
    /// </summary>
    public ExhibitStatus Status { get; private set; }

    /// <summary>
    /// Start date (for scheduled/active exhibits)
    /// </summary>
    public DateTime? StartDate { get; private set; }

    /// <summary>
    /// End date (for ended exhibits and scheduled end dates)
    /// </summary>
    public DateTime? EndDate { get; private set; }

    /// <summary>
    /// List of equipment/item IDs included in this exhibit
    /// </summary>
    public List<Guid> ItemIds { get; private set; } = new();

    /// <summary>
    /// Photos associated with this exhibit
    /// </summary>
    public virtual ICollection<Photo> Photos { get; private set; } = new List<Photo>();

    /// <summary>
    /// Curator notes (internal only)
    /// </summary>
    public string? CuratorNotes { get; private set; }

    /// <summary>
    /// Public notes (visible to visitors)
    /// </summary>
    public string? PublicNotes { get; private set; }

    /// <summary>
    /// Thumbnail image for the exhibit card
    /// </summary>
    public Guid? ThumbnailPhotoId { get; private set; }

    /// <summary>
    /// Navigation property for the museum
    /// </summary>
    public virtual Organization Museum { get; set; } = null!;

    /// <summary>
    /// Lets System.Text.Json deserialise through the private constructor.
    /// </summary>
    [JsonConstructor]
    private Exhibit() { }

    /// <summary>
    /// MuseumId and OrganizationId are both set from museumId. Any status may be passed in, and
    /// Schedule's future-date check does not apply here.
    /// </summary>
    public static Exhibit Create(Guid museumId, string name, string description,
        ExhibitStatus status = ExhibitStatus.Draft,
        DateTime? startDate = null, DateTime? endDate = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Exhibit name is required", nameof(name));

        // Checked only when both dates are given; equal start and end dates are allowed.
        if (startDate.HasValue && endDate.HasValue && endDate.Value < startDate.Value)
            throw new ArgumentException("End date cannot be before start date");

        var exhibit = new Exhibit
        {
            MuseumId = museumId,
            OrganizationId = museumId,
            Name = name,
            Description = description,
            Status = status,
            StartDate = startDate,
            EndDate = endDate,
            CreatedAt = DateTime.UtcNow
        };

        // The event is added after every field is set, so it refers to a fully built exhibit.
        exhibit.AddDomainEvent(new ExhibitCreatedEvent(exhibit));
        return exhibit;
    }

    /// <summary>
    /// Status is left as it is, and passing null dates clears any stored dates.
    /// </summary>
    public void Update(string name, string description,
        DateTime? startDate = null, DateTime? endDate = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Exhibit name is required", nameof(name));

        if (startDate.HasValue && endDate.HasValue && endDate.Value < startDate.Value)
            throw new ArgumentException("End date cannot be before start date");

        Name = name;
        Description = description;
        StartDate = startDate;
        EndDate = endDate;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCuratorNotes(string notes)
    {
        CuratorNotes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePublicNotes(string notes)
    {
        PublicNotes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetThumbnail(Guid? photoId)
    {
        ThumbnailPhotoId = photoId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Contains scans the list, so each add costs time in proportion to the number of items. A
    /// duplicate is ignored and leaves UpdatedAt unchanged.
    /// </summary>
    public void AddItem(Guid itemId)
    {
        if (!ItemIds.Contains(itemId))
        {
            ItemIds.Add(itemId);
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void RemoveItem(Guid itemId)
    {
        // Remove returns false when the ID is absent, so UpdatedAt changes only when an item was
        // actually removed.
        if (ItemIds.Remove(itemId))
        {
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Each added ID is visible to the later Contains checks, so repeats inside itemIds are skipped
    /// too. Unlike AddItem, UpdatedAt is set even when nothing was added or the sequence is empty.
    /// </summary>
    public void AddItems(IEnumerable<Guid> itemIds)
    {
        foreach (var itemId in itemIds)
        {
            if (!ItemIds.Contains(itemId))
            {
                ItemIds.Add(itemId);
            }
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearItems()
    {
        // Clearing an already empty list leaves UpdatedAt unchanged.
        if (ItemIds.Any())
        {
            ItemIds.Clear();
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Only a Draft or Scheduled exhibit becomes Active. From any other status the call does
    /// nothing and adds no event, and StartDate is not checked.
    /// </summary>
    public void Publish()
    {
        if (Status == ExhibitStatus.Draft || Status == ExhibitStatus.Scheduled)
        {
            Status = ExhibitStatus.Active;
            UpdatedAt = DateTime.UtcNow;
            AddDomainEvent(new ExhibitPublishedEvent(this));
        }
    }

    /// <summary>
    /// Callable from any status, including Archived. A start time earlier than the current UTC time
    /// throws, and the given dates replace any stored ones.
    /// </summary>
    public void Schedule(DateTime startDate, DateTime? endDate = null)
    {
        if (startDate < DateTime.UtcNow)
            throw new ArgumentException("Start date must be in the future for scheduled exhibits");

        if (endDate.HasValue && endDate.Value < startDate)
            throw new ArgumentException("End date cannot be before start date");

        Status = ExhibitStatus.Scheduled;
        StartDate = startDate;
        EndDate = endDate;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Repeated calls add only one archived event, because the second call finds the status already
    /// Archived.
    /// </summary>
    public void Archive()
    {
        if (Status != ExhibitStatus.Archived)
        {
            Status = ExhibitStatus.Archived;
            UpdatedAt = DateTime.UtcNow;
            AddDomainEvent(new ExhibitArchivedEvent(this));
        }
    }

    /// <summary>
    /// Sets the status with no precondition and adds no event; UpdateStatus works the same way for
    /// any status.
    /// </summary>
    public void ReturnToDraft()
    {
        Status = ExhibitStatus.Draft;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateStatus(ExhibitStatus status)
    {
        Status = status;
        UpdatedAt = DateTime.UtcNow;
    }
}

// Domain Events
public class ExhibitCreatedEvent : IDomainEvent
{
    /// <summary>
    /// Holds a reference to the exhibit, so handlers see its state when they read it, not a copy
    /// taken when the event was made. OccurredAt is fixed when the event is constructed.
    /// </summary>
    public Exhibit Exhibit { get; }
    public DateTime OccurredAt { get; }
    public ExhibitCreatedEvent(Exhibit exhibit) { Exhibit = exhibit; OccurredAt = DateTime.UtcNow; }
}

public class ExhibitPublishedEvent : IDomainEvent
{
    public Exhibit Exhibit { get; }
    public DateTime OccurredAt { get; }
    public ExhibitPublishedEvent(Exhibit exhibit) { Exhibit = exhibit; OccurredAt = DateTime.UtcNow; }
}

public class ExhibitArchivedEvent : IDomainEvent
{
    public Exhibit Exhibit { get; }
    public DateTime OccurredAt { get; }
    public ExhibitArchivedEvent(Exhibit exhibit) { Exhibit = exhibit; OccurredAt = DateTime.UtcNow; }
}
