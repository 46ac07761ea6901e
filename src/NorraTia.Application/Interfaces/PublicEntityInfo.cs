namespace NorraTia.Application.Interfaces;

// ========================================
// PUBLIC LINKS SERVICE INTERFACES
// ========================================

/// <summary>Entity details resolved for a public link</summary>
public class PublicEntityInfo
{
    /// <summary>
    /// Id of the entity the public link resolves to; with EntityType it names the target.
    /// </summary>
    public Guid EntityId { get; set; }

    public string EntityType { get; set; } = string.Empty;

    public Guid OrganizationId { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// Null means the link has no expiry date.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}
