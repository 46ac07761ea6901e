using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Whitelisted email domain entity for org registration.
/// </summary>
public class WhitelistedDomain : BaseEntity
{
    /// <summary>
    /// Organization ID (null for global domains).
    /// </summary>
    public Guid? OrganizationId { get; set; }

    /// <summary>
    /// The email domain (e.g., "gmail.com").
    /// </summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Description of the domain.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Category of domain.
    /// </summary>
    public WhitelistedDomainCategory Category { get; set; }

    /// <summary>
    /// Whether the domain is active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Whether the domain is global (applies to all orgs).
    /// </summary>
    public bool IsGlobal { get; set; }

    /// <summary>
    /// Create a new whitelisted domain.
    /// </summary>
    public static WhitelistedDomain Create(
        string domain,
        WhitelistedDomainCategory category,
        string? description = null,
        bool isGlobal = false)
    {
        // The domain is stored in lower case so comparisons ignore case, but it is not trimmed.
        // IsGlobal is set separately from OrganizationId, and nothing here keeps the two in
        // agreement.
        return new WhitelistedDomain
        {
            Domain = domain.ToLowerInvariant(),
            Category = category,
            Description = description,
            IsGlobal = isGlobal,
            IsActive = true
        };
    }
}
