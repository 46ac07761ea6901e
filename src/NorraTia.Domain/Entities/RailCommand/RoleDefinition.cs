/*
 * Defines a role that an organization can assign, with a category, a default authority level, a
 * description and a built-in flag. Create requires the organization ID and a non-blank name,
 * category and description, and stores the strings untrimmed. Apart from OrganizationId, every
 * value has a private setter, and no method here changes it after creation.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class RoleDefinition : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public string RoleName { get; private set; } = string.Empty;
    public string RoleCategory { get; private set; } = string.Empty;
    public AuthorityLevel DefaultAuthorityLevel { get; private set; }
    public string Description { get; private set; } = string.Empty;
    /// <summary>
    /// Only Create's isBuiltIn argument sets this, and the entity applies no different rules to
    /// built-in roles.
    /// </summary>
    public bool IsBuiltIn { get; private set; }

    private RoleDefinition() { }

    public static RoleDefinition Create(
        Guid organizationId,
        string roleName,
        string category,
        AuthorityLevel authorityLevel,
        string description,
        bool isBuiltIn)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(roleName))
            throw new ArgumentException("Role name is required", nameof(roleName));
        if (string.IsNullOrWhiteSpace(category))
            throw new ArgumentException("Category is required", nameof(category));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description is required", nameof(description));

        return new RoleDefinition
        {
            OrganizationId = organizationId,
            RoleName = roleName,
            RoleCategory = category,
            DefaultAuthorityLevel = authorityLevel,
            Description = description,
            IsBuiltIn = isBuiltIn,
            CreatedAt = DateTime.UtcNow
        };
    }
}
