/*
 * Models a tenant-scoped group of rolling stock (Kit) and its members (KitItem), with domain
 * events for kit creation and item add/remove. A Kit is built only through Create, which validates
 * its input before the private constructor trims the name, stamps CreatedAt and raises
 * KitCreatedEvent. Items enter only through AddItem, which enforces same-organization and
 * no-duplicate rules before calling the internal KitItem.Create. Delete and Restore soft-delete
 * via DeletedAt, and each KitItem separately tracks whether it is installed.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Aggregate representing a logical group of rolling stock items (e.g., a project kit or inspection bundle).
/// </summary>
public class Kit : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string? Category { get; private set; }
    public string? Notes { get; private set; }
    /// <summary>
    /// Stored only as normalized by UpdateDetails: trimmed, non-blank and case-insensitively
    /// unique.
    /// </summary>
    public List<string> Tags { get; private set; } = new();

    public virtual ICollection<KitItem> Items { get; private set; } = new List<KitItem>();

    private Kit() { } // EF Constructor

    private Kit(Guid organizationId, string name, string? description, string? category)
    {
        OrganizationId = organizationId;
        Name = name.Trim();
        Description = description;
        Category = category;
        CreatedAt = DateTime.UtcNow;
        // Only this constructor raises the creation event, so the parameterless constructor used
        // for materialization raises none.
        AddDomainEvent(new KitCreatedEvent(this));
    }

    /// <summary>
    /// Rejects an empty organization and a blank name; description and category are stored as
    /// given, without trimming.
    /// </summary>
    public static Kit Create(Guid organizationId, string name, string? description = null, string? category = null)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name required", nameof(name));
        return new Kit(organizationId, name, description, category);
    }

    /// <summary>
    /// A blank name keeps the current name, but description, category and notes are always
    /// overwritten, so passing null clears them. Null tags leave the list untouched, while an empty
    /// sequence clears it.
    /// </summary>
    public void UpdateDetails(string name, string? description, string? category, IEnumerable<string>? tags = null, string? notes = null)
    {
        if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
        Description = description;
        Category = category;
        Notes = notes;
        if (tags != null)
        {
            // Trimming before Distinct makes padded and differently-cased values collide, and the
            // first occurrence wins: [" Box ", "box", "", "Tank"] becomes ["Box", "Tank"].
            Tags = tags.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public KitItem AddItem(RollingStock rollingStock, string? role = null, string? notes = null)
    {
        if (rollingStock is null) throw new ArgumentNullException(nameof(rollingStock));
        // Keeps every item in the kit's organization, which KitItem.Create then copies onto the
        // item.
        if (rollingStock.OrganizationId != OrganizationId)
            throw new InvalidOperationException("Cannot mix rolling stock across organizations in a Kit.");
        // The duplicate check covers only items present in the Items collection.
        if (Items.Any(i => i.RollingStockId == rollingStock.Id))
            throw new InvalidOperationException("Rolling stock already part of this kit.");

        var item = KitItem.Create(this, rollingStock, role, notes);
        Items.Add(item);
        AddDomainEvent(new KitItemAddedEvent(this, item));
        UpdatedAt = DateTime.UtcNow;
        return item;
    }

    /// <summary>
    /// Unknown ids are ignored silently: no event is raised and UpdatedAt is left unchanged.
    /// </summary>
    public void RemoveItem(Guid rollingStockId)
    {
        var item = Items.FirstOrDefault(i => i.RollingStockId == rollingStockId);
        if (item is null) return;
        Items.Remove(item);
        AddDomainEvent(new KitItemRemovedEvent(this, item));
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft delete; repeat calls keep the first DeletedAt and do not touch UpdatedAt.
    /// </summary>
    public void Delete()
    {
        if (!DeletedAt.HasValue)
        {
            DeletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Does nothing unless the kit is currently soft-deleted.
    /// </summary>
    public void Restore()
    {
        if (DeletedAt.HasValue)
        {
            DeletedAt = null;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}

/// <summary>
/// Links one rolling stock item into a kit, with an optional role, notes and installation state.
/// </summary>
public class KitItem : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid KitId { get; private set; }
    public virtual Kit Kit { get; private set; } = null!;

    public Guid RollingStockId { get; private set; }
    public virtual RollingStock RollingStock { get; private set; } = null!;

    public string? Role { get; private set; }
    public string? Notes { get; private set; }
    public bool IsInstalled { get; private set; }
    public DateTime? InstalledAt { get; private set; }

    private KitItem() { }

    /// <summary>
    /// Internal so outside code cannot create items without passing through Kit.AddItem's checks;
    /// OrganizationId is copied from the kit rather than the rolling stock.
    /// </summary>
    internal static KitItem Create(Kit kit, RollingStock rollingStock, string? role, string? notes)
    {
        return new KitItem
        {
            OrganizationId = kit.OrganizationId,
            KitId = kit.Id,
            Kit = kit,
            RollingStockId = rollingStock.Id,
            RollingStock = rollingStock,
            Role = role,
            Notes = notes,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Both values are overwritten, so null clears them.
    /// </summary>
    public void UpdateContext(string? role, string? notes)
    {
        Role = role;
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Idempotent; calling it again keeps the first InstalledAt.
    /// </summary>
    public void MarkInstalled()
    {
        if (!IsInstalled)
        {
            IsInstalled = true;
            InstalledAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Clears InstalledAt so an uninstalled item carries no stale install time.
    /// </summary>
    public void MarkUninstalled()
    {
        if (IsInstalled)
        {
            IsInstalled = false;
            InstalledAt = null;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}

// Domain Events
public class KitCreatedEvent : IDomainEvent
{
    /// <summary>
    /// Set when the event object is created, not when it is dispatched.
    /// </summary>
    public DateTime OccurredAt { get; } = DateTime.UtcNow;
    public Kit Kit { get; }
    public KitCreatedEvent(Kit kit) => Kit = kit;
}

public class KitItemAddedEvent : IDomainEvent
{
    public DateTime OccurredAt { get; } = DateTime.UtcNow;
    public Kit Kit { get; }
    public KitItem Item { get; }
    public KitItemAddedEvent(Kit kit, KitItem item)
    {
        Kit = kit;
        Item = item;
    }
}

public class KitItemRemovedEvent : IDomainEvent
{
    public DateTime OccurredAt { get; } = DateTime.UtcNow;
    public Kit Kit { get; }
    public KitItem Item { get; }
    public KitItemRemovedEvent(Kit kit, KitItem item)
    {
        Kit = kit;
        Item = item;
    }
}
