/*
 * Defines a user's named collection of rolling stock within an organization, and the link entity
 * that places each rolling stock record in it. Collection checks its name on Create and Update and
 * holds a visibility flag and a stored item count. CollectionItem joins a collection to a rolling
 * stock record with an order, notes and the time it was added.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a user-created collection of rolling stock (e.g., "2024 Purchases", "Car Examples of AAR Car Types")
/// </summary>
public class Collection : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public Guid UserId { get; private set; }
    public bool IsPublic { get; private set; }
    /// <summary>
    /// ItemCount is set only through UpdateItemCount and is not derived from Items, so it matches
    /// the items only if callers pass the current count.
    /// </summary>
    public int ItemCount { get; private set; }
    
    // Navigation
    public virtual Organization Organization { get; private set; } = null!;
    public virtual ApplicationUser User { get; private set; } = null!;
    public virtual ICollection<CollectionItem> Items { get; private set; } = new List<CollectionItem>();

    private Collection() { } // For EF Core

    public static Collection Create(Guid organizationId, Guid userId, string name, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Collection name is required", nameof(name));

        return new Collection
        {
            OrganizationId = organizationId,
            UserId = userId,
            Name = name,
            Description = description,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Description defaults to null, so Update("New name") clears an existing description; the name
    /// is stored untrimmed, as in Create.
    /// </summary>
    public void Update(string name, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Collection name is required", nameof(name));

        Name = name;
        Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVisibility(bool isPublic)
    {
        IsPublic = isPublic;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateItemCount(int count)
    {
        ItemCount = count;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Represents an item within a collection (links rolling stock to collection)
/// </summary>
public class CollectionItem : BaseEntity
{
    public Guid CollectionId { get; set; }
    public virtual Collection Collection { get; set; } = null!;
    public Guid RollingStockId { get; set; }
    public virtual RollingStock RollingStock { get; set; } = null!;
    /// <summary>
    /// Create defaults SortOrder to 0, so items added without an order all tie at 0.
    /// </summary>
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
    public DateTime AddedAt { get; set; }

    public static CollectionItem Create(Guid collectionId, Guid rollingStockId, int sortOrder = 0, string? notes = null)
    {
        return new CollectionItem
        {
            CollectionId = collectionId,
            RollingStockId = rollingStockId,
            SortOrder = sortOrder,
            Notes = notes,
            AddedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }
}
