namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a specific subtype within a rolling stock category
/// Part of the curated taxonomy for AI Manifest Logic
/// </summary>
public class RollingStockSubType
{
    public int Id { get; private set; }
    public int CategoryId { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    /// <summary>
    /// Each of these optional standard codes is stored as given, without normalisation.
    /// </summary>
    public string? AarCode { get; private set; }  // AAR standard code if applicable
    public string? UicCode { get; private set; }  // UIC standard code if applicable
    /// <summary>
    /// Stored verbatim from callers; Create falls back to "Global" when none is supplied.
    /// </summary>
    public string Region { get; private set; } = null!;  // NA, Europe, Asia, Global
    public bool IsUserCreated { get; private set; }  // False = system seed data
    /// <summary>
    /// Kept at zero or above by DecrementUsage, which never goes below zero.
    /// </summary>
    public int UsageCount { get; private set; }  // Track how often AI uses this
    public int DisplayOrder { get; private set; }
    public bool IsActive { get; private set; } = true;
    public string? CreatedBy { get; private set; }  // User ID if user-created
    public DateTime CreatedAt { get; private set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; private set; } = DateTime.UtcNow;

    // Navigation properties
    public RollingStockCategory Category { get; private set; } = null!;

    // EF Core constructor
    private RollingStockSubType() { }

    // Factory method for system seed data
    public static RollingStockSubType Create(
        int categoryId,
        string code,
        string name,
        string? description = null,
        string? aarCode = null,
        string? uicCode = null,
        string? region = null,
        bool isUserCreated = true,
        string? createdBy = null)
    {
        // New subtypes start with zero usage, active, and DisplayOrder 999 so they sort after
        // curated entries with lower orders.
        return new RollingStockSubType
        {
            CategoryId = categoryId,
            Code = code.ToUpperInvariant().Replace(" ", "_"),
            Name = name,
            Description = description,
            AarCode = aarCode,
            UicCode = uicCode,
            Region = region ?? "Global",
            IsUserCreated = isUserCreated,
            UsageCount = 0,
            DisplayOrder = 999,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    // Update methods
    public void Update(string name, string? description, string? aarCode, string? uicCode, string region)
    {
        // Code and CategoryId cannot change after creation, and Region here gets no "Global"
        // default.
        Name = name;
        Description = description;
        AarCode = aarCode;
        UicCode = uicCode;
        Region = region;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementUsage()
    {
        UsageCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DecrementUsage()
    {
        // Decrementing at zero is a no-op for the count but still bumps UpdatedAt.
        if (UsageCount > 0)
        {
            UsageCount--;
        }
        UpdatedAt = DateTime.UtcNow;
    }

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
