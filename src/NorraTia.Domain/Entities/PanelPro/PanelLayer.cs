/*
 * Groups the items of one panel for ordering and display, with a name, sort order, visibility,
 * lock and opacity. Layers are made through Create, which requires a name. Every change after that
 * stamps UpdatedAt, and Delete is a one-time soft delete.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro;

/// <summary>
/// Layer for Z-ordering and grouping items in a panel
/// </summary>
public class PanelLayer : BaseEntity, NorraTia.SharedKernel.ITenantEntity
{
    // Tenant & Ownership
    public Guid OrganizationId { get; set; }
    
    // Panel Context
    public Guid PanelDefinitionId { get; private set; }
    public virtual PanelDefinition PanelDefinition { get; private set; } = null!;

    // Layer Identity
    public string Name { get; private set; } = string.Empty;
    public int SortOrder { get; private set; }
    public bool IsVisible { get; private set; } = true;
    public bool IsLocked { get; private set; }
    /// <summary>
    /// Ranges from 0 (transparent) to 1 (opaque), and new layers start fully opaque.
    /// </summary>
    public decimal Opacity { get; private set; } = 1.0m;
    
    // Navigation
    public virtual ICollection<PanelItem> Items { get; private set; } = new List<PanelItem>();

    // Private constructor for EF Core
    private PanelLayer() { }

    /// <summary>
    /// Only the name is validated. Sort order may be any integer, including negatives or a value
    /// another layer already uses.
    /// </summary>
    public static PanelLayer Create(
        Guid panelDefinitionId,
        Guid organizationId,
        string name,
        int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Layer name is required", nameof(name));

        return new PanelLayer
        {
            PanelDefinitionId = panelDefinitionId,
            OrganizationId = organizationId,
            Name = name,
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Rename(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Layer name is required", nameof(name));

        Name = name;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVisibility(bool visible)
    {
        IsVisible = visible;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetLocked(bool locked)
    {
        IsLocked = locked;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both ends are inclusive: 0 and 1.0 are accepted, 0.5 is accepted, and 1.01 or -0.1 throws
    /// without changing the current value.
    /// </summary>
    public void SetOpacity(decimal opacity)
    {
        if (opacity < 0 || opacity > 1.0m)
            throw new ArgumentOutOfRangeException(nameof(opacity), "Opacity must be between 0.0 and 1.0");

        Opacity = opacity;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Throws on a second call, the same as the other entity deletes.
    /// </summary>
    public void Delete()
    {
        if (DeletedAt.HasValue)
            throw new InvalidOperationException("Layer is already deleted");

        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
