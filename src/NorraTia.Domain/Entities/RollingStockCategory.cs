/*
 * Taxonomy category entity that outside code can only create through Create, because the
 * parameterless constructor is private. It then changes through Update, Deactivate and Activate,
 * each of which refreshes UpdatedAt. Code is upper-cased once at creation and no method changes it
 * afterwards.
 */
namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a primary category of rolling stock (e.g. Coal Hopper, Gondola)
/// Part of the curated taxonomy for AI Manifest Logic
/// </summary>
public class RollingStockCategory
{
    /// <summary>
    /// Create does not set Id, so a new instance holds 0.
    /// </summary>
    public int Id { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public int DisplayOrder { get; private set; }
    public bool IsActive { get; private set; } = true;
    public DateTime CreatedAt { get; private set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; private set; } = DateTime.UtcNow;

    // Navigation properties
    public ICollection<RollingStockSubType> SubTypes { get; private set; } = new List<RollingStockSubType>();

    // EF Core constructor
    private RollingStockCategory() { }

    // Factory method
    public static RollingStockCategory Create(
        string code,
        string name,
        string? description = null,
        int displayOrder = 0)
    {
        // A null code throws on ToUpperInvariant; "coal_hopper" is stored as "COAL_HOPPER". The
        // two UtcNow calls are separate, so CreatedAt and UpdatedAt can differ by a few ticks.
        return new RollingStockCategory
        {
            Code = code.ToUpperInvariant(),
            Name = name,
            Description = description,
            DisplayOrder = displayOrder,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    // Update methods
    public void Update(string name, string? description, int displayOrder)
    {
        // Code and IsActive are left alone; passing a null description clears the stored one.
        Name = name;
        Description = description;
        DisplayOrder = displayOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only the flag changes; the SubTypes collection is not touched.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
