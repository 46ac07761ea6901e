/*
 * Stores a named template scoped to an organization, whose structure is held in the opaque
 * TemplateData string, with scale, type and manufacturer copied out for quick access, plus a usage
 * counter. Create and Update require a non-blank name and non-blank template data, and they trim
 * every text field except TemplateData. Update records the acting user's ID as a string in
 * UpdatedBy.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Reusable template for quick asset creation
/// </summary>
public class AssetTemplate : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }
    
    public Guid UserId { get; set; }
    public virtual ApplicationUser? User { get; set; }
    
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsShared { get; set; } // If true, other users in org can use it
    
    // JSON data for flexible template structure
    public string TemplateData { get; set; } = string.Empty;
    
    // Pre-filled common fields (denormalized for quick access)
    public string? Scale { get; set; }
    public string? Type { get; set; }
    public string? Manufacturer { get; set; }
    
    // Usage tracking
    public int UsageCount { get; set; }
    public DateTime? LastUsedAt { get; set; }

    /// <summary>
    /// Counts a use without touching UpdatedAt, so using a template does not show up as an edit.
    /// </summary>
    public void RecordUsage()
    {
        UsageCount++;
        LastUsedAt = DateTime.UtcNow;
    }

    public static AssetTemplate Create(
        Guid organizationId,
        Guid userId,
        string name,
        string templateData,
        string? description = null,
        bool isShared = false,
        string? scale = null,
        string? type = null,
        string? manufacturer = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Template name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(templateData))
            throw new ArgumentException("Template data is required", nameof(templateData));

        // The creating user's ID doubles as CreatedBy in string form, and neither ID is checked
        // against Guid.Empty.
        return new AssetTemplate
        {
            OrganizationId = organizationId,
            UserId = userId,
            Name = name.Trim(),
            Description = description?.Trim(),
            IsShared = isShared,
            TemplateData = templateData,
            Scale = scale?.Trim(),
            Type = type?.Trim(),
            Manufacturer = manufacturer?.Trim(),
            UsageCount = 0,
            CreatedBy = userId.ToString(),
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(
        string name,
        string templateData,
        Guid updatedBy,
        string? description = null,
        bool? isShared = null,
        string? scale = null,
        string? type = null,
        string? manufacturer = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Template name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(templateData))
            throw new ArgumentException("Template data is required", nameof(templateData));

        Name = name.Trim();
        // TemplateData is stored exactly as given, untrimmed, unlike the name.
        TemplateData = templateData;
        Description = description?.Trim();
        // IsShared is the only optional setting kept when null; Description, Scale, Type and
        // Manufacturer are always replaced, so omitting them clears them.
        if (isShared.HasValue) IsShared = isShared.Value;
        Scale = scale?.Trim();
        Type = type?.Trim();
        Manufacturer = manufacturer?.Trim();
        UpdatedBy = updatedBy.ToString();
        UpdatedAt = DateTime.UtcNow;
    }
}
