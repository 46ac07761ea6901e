/*
 * Marketplace listing that moves through a status cycle. Create always yields Draft. Publish makes
 * it Active from Draft or Cancelled. MarkAsSold and MarkAsExpired work only from Active. Cancel is
 * refused only once the listing is Sold. Domain events are queued on create, publish and sale, but
 * not on expiry or cancellation. Tags and photo ids are kept as lists that skip duplicates and
 * blanks on add.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Listing is the aggregate root for marketplace offerings in the ecosystem.
/// It represents items for sale including rolling stock, parts, tools, consumables, and services.
/// </summary>
public class Listing : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Reassigns the three collections the property initializers already set, so every instance has
    /// non-null lists, including ones not built through Create.
    /// </summary>
    public Listing()
    {
        // Initialize collections
        Tags = new List<string>();
        PhotoIds = new List<Guid>();
        Offers = new List<Offer>();
    }

    public Guid OrganizationId { get; set; }
    public virtual Organization Seller { get; private set; } = null!;

    // What's being sold - can be rolling stock from your unified pool
    public Guid? ItemId { get; private set; }
    public virtual RollingStock? Item { get; private set; }

    // Listing specific properties
    public ListingCategory Type { get; private set; }  // Equipment, Part, Tool, etc.
    public string Title { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public decimal Price { get; private set; }
    public string Currency { get; private set; } = "USD";
    public bool IsNegotiable { get; private set; }
    public ListingStatus Status { get; private set; }
    public DateTime? ExpiresAt { get; private set; }

    // Condition and details
    public string? Condition { get; private set; }
    public string? Manufacturer { get; private set; }
    public string? Scale { get; private set; }

    public List<string> Tags { get; private set; } = new List<string>();

    public List<Guid> PhotoIds { get; private set; } = new List<Guid>();

    // Navigation properties
    public virtual ICollection<Offer> Offers { get; private set; } = new List<Offer>();

    // Factory method
    public static Listing Create(
        Guid organizationId,
        ListingCategory type,
        string title,
        string description,
        decimal price,
        string currency = "USD",
        bool isNegotiable = false,
        Guid? itemId = null)
    {
        // Create and UpdateDetails reject an empty title and a negative price, but a price of 0 is
        // accepted. Currency is not checked at all.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        if (price < 0)
            throw new ArgumentException("Price cannot be negative", nameof(price));

        // A null description becomes an empty string, and the title and description are trimmed.
        // Condition, Manufacturer and Scale start null.
        var listing = new Listing
        {
            OrganizationId = organizationId,
            ItemId = itemId,
            Type = type,
            Title = title.Trim(),
            Description = description?.Trim() ?? string.Empty,
            Price = price,
            Currency = currency,
            IsNegotiable = isNegotiable,
            Status = ListingStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };

        // The event holds a reference to this same object, so handlers see any change made to the
        // listing after the event was queued.
        listing.AddDomainEvent(new ListingCreatedEvent(listing));

        return listing;
    }

    /// <summary>
    /// No status check is made. Condition, manufacturer and scale are overwritten on every call, so
    /// leaving them out clears values set earlier.
    /// </summary>
    public void UpdateDetails(
        string title,
        string description,
        decimal price,
        bool isNegotiable,
        string? condition = null,
        string? manufacturer = null,
        string? scale = null)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        if (price < 0)
            throw new ArgumentException("Price cannot be negative", nameof(price));

        Title = title.Trim();
        Description = description?.Trim() ?? string.Empty;
        Price = price;
        IsNegotiable = isNegotiable;
        Condition = condition;
        Manufacturer = manufacturer;
        Scale = scale;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Publish(DateTime? expiresAt = null)
    {
        // A cancelled listing can be republished. An expired or sold one throws instead.
        if (Status != ListingStatus.Draft && Status != ListingStatus.Cancelled)
            throw new InvalidOperationException($"Cannot publish listing in {Status} status");

        Status = ListingStatus.Active;
        // A call with no argument stores null, which replaces any earlier expiry.
        ExpiresAt = expiresAt;
        UpdatedAt = DateTime.UtcNow;

        // Add domain event
        AddDomainEvent(new Domain.Entities.ListingPublishedEvent(this));
    }

    public void MarkAsSold()
    {
        // Only an Active listing can be sold. For example, calling this on a Draft throws "Cannot
        // mark Draft listing as sold".
        if (Status != ListingStatus.Active)
            throw new InvalidOperationException($"Cannot mark {Status} listing as sold");

        Status = ListingStatus.Sold;
        UpdatedAt = DateTime.UtcNow;

        // Add domain event
        AddDomainEvent(new Domain.Entities.ListingSoldEvent(this));
    }

    public void MarkAsExpired()
    {
        if (Status != ListingStatus.Active)
            throw new InvalidOperationException($"Cannot expire {Status} listing");

        Status = ListingStatus.Expired;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel()
    {
        // Draft, Active, Expired and already Cancelled listings all become Cancelled. Only Sold
        // throws.
        if (Status == ListingStatus.Sold)
            throw new InvalidOperationException("Cannot cancel sold listing");

        Status = ListingStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddTags(params string[] tags)
    {
        // Whitespace-only tags are skipped. Duplicates are matched ignoring case and are not
        // trimmed, so adding "HO" and then "ho" keeps only "HO".
        foreach (var tag in tags.Where(t => !string.IsNullOrWhiteSpace(t)))
        {
            if (!Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            {
                Tags.Add(tag);
            }
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void RemoveTags(params string[] tags)
    {
        foreach (var tag in tags)
        {
            // Removes every case-insensitive match, so "ho" removes "HO". Tags that are absent are
            // ignored.
            Tags.RemoveAll(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddPhotos(params Guid[] photoIds)
    {
        // Guid.Empty is dropped, and ids already present are not added twice.
        foreach (var photoId in photoIds.Where(p => p != Guid.Empty))
        {
            if (!PhotoIds.Contains(photoId))
            {
                PhotoIds.Add(photoId);
            }
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void RemovePhotos(params Guid[] photoIds)
    {
        foreach (var photoId in photoIds)
        {
            // List.Remove returns false for an id that is not in the list, so unknown ids are
            // silently ignored. UpdatedAt still changes.
            PhotoIds.Remove(photoId);
        }
        UpdatedAt = DateTime.UtcNow;
    }
}

// Domain events
public class ListingCreatedEvent : IDomainEvent
{
    public Listing Listing { get; }
    /// <summary>
    /// Each event type stamps its time when it is constructed, which is when the listing method
    /// that raised it ran.
    /// </summary>
    public DateTime OccurredAt { get; }
    public ListingCreatedEvent(Listing listing)
    {
        Listing = listing;
        OccurredAt = DateTime.UtcNow;
    }
}

public class ListingPublishedEvent : IDomainEvent
{
    public Listing Listing { get; }
    public DateTime OccurredAt { get; }
    public ListingPublishedEvent(Listing listing)
    {
        Listing = listing;
        OccurredAt = DateTime.UtcNow;
    }
}

public class ListingSoldEvent : IDomainEvent
{
    public Listing Listing { get; }
    public DateTime OccurredAt { get; }
    public ListingSoldEvent(Listing listing)
    {
        Listing = listing;
        OccurredAt = DateTime.UtcNow;
    }
}
