/*
 * Models a named storage place in an organization that can nest under a parent to form a tree and
 * can hold rolling stock items. Create checks only the name, defaults DisplayOrder to 0 and raises
 * a LocationCreatedEvent carrying the new instance. Later methods change fields, parent, order,
 * capacity, active flag or soft deletion, and each stamps UpdatedAt. GetFullPath builds a readable
 * path by walking loaded parent navigations upward.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class Location : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public Guid? ParentLocationId { get; private set; }
    public LocationType Type { get; private set; }
    public bool IsActive { get; private set; } = true;
    public Dictionary<string, object?> Metadata { get; private set; } = new();

    // Additional properties for enterprise location management
    public string? Code { get; private set; }
    public int DisplayOrder { get; private set; }
    public int? Capacity { get; private set; }

    // Navigation properties
    public virtual Location? ParentLocation { get; private set; }
    public virtual ICollection<Location> ChildLocations { get; private set; } = new List<Location>();
    public virtual ICollection<RollingStock> StoredItems { get; private set; } = new List<RollingStock>();

    private Location() { } // EF Core

    public static Location Create(
        Guid organizationId,
        string name,
        LocationType type,
        string? description = null,
        Guid? parentLocationId = null,
        string? code = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Location name is required", nameof(name));

        var location = new Location
        {
            OrganizationId = organizationId,
            Name = name,
            Type = type,
            Description = description,
            ParentLocationId = parentLocationId,
            Code = code,
            DisplayOrder = 0, // Default, can be changed later
            CreatedAt = DateTime.UtcNow
        };

        location.AddDomainEvent(new LocationCreatedEvent(location));
        return location;
    }

    /// <summary>
    /// Assigns all four values as given, without the blank-name check that Create applies.
    /// </summary>
    public void Update(string name, string? description, LocationType type, string? code)
    {
        Name = name;
        Description = description;
        Type = type;
        Code = code;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MoveToParent(Guid? parentLocationId)
    {
        // Only a direct self-reference is rejected. Passing null clears the parent, so GetFullPath
        // then starts from this location.
        if (parentLocationId == Id)
            throw new InvalidOperationException("Location cannot be its own parent");
        
        ParentLocationId = parentLocationId;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void SetDisplayOrder(int order)
    {
        DisplayOrder = order;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCapacity(int? capacity)
    {
        // Null is allowed and clears the capacity. Zero is accepted; only negative values throw.
        if (capacity.HasValue && capacity.Value < 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity cannot be negative");
        Capacity = capacity;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Walks ParentLocation navigations, not ParentLocationId, and inserts each ancestor at the
    /// front. For Shed containing Shelf A containing Bin 3, Bin 3 returns Shed &gt; Shelf A &gt;
    /// Bin 3. If a parent navigation is not loaded, the path stops at the last loaded ancestor.
    /// </summary>
    public string GetFullPath(string separator = " > ")
    {
        var path = new List<string> { Name };
        var parent = ParentLocation;

        while (parent != null)
        {
            path.Insert(0, parent.Name);
            parent = parent.ParentLocation;
        }

        return string.Join(separator, path);
    }

    /// <summary>
    /// Soft delete: DeletedAt is set only on the first call, so repeating it neither moves
    /// DeletedAt nor touches UpdatedAt. Restore mirrors this and acts only while DeletedAt is set.
    /// </summary>
    public void Delete()
    {
        if (!DeletedAt.HasValue)
        {
            DeletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void Restore()
    {
        if (DeletedAt.HasValue)
        {
            DeletedAt = null;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}

// Domain Event
public class LocationCreatedEvent : IDomainEvent
{
    public Location Location { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// OccurredAt is taken when the event is built, which Create does right after filling in the
    /// location's fields.
    /// </summary>
    public LocationCreatedEvent(Location location)
    {
        Location = location;
        OccurredAt = DateTime.UtcNow;
    }
}
