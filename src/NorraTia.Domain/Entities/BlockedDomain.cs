using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a blocked domain for email filtering
/// </summary>
public class BlockedDomain : BaseEntity
{
    /// <summary>
    /// The blocked domain (e.g., "gmail.com", "yahoo.com")
    /// </summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Optional organization ID - null means system-wide block
    /// </summary>
    public Guid? OrganizationId { get; set; }

    /// <summary>
    /// Reason for blocking this domain
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Category of blocking (personal email, temporary, custom, etc.)
    /// </summary>
    public BlockedDomainCategory Category { get; set; }

    /// <summary>
    /// Whether this domain block is active
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// True for system-wide blocks, false for organization-specific blocks
    /// </summary>
    public bool IsGlobal { get; set; }

    /// <summary>
    /// Create a new blocked domain entry
    /// </summary>
    public static BlockedDomain Create(
        string domain,
        BlockedDomainCategory category,
        string? reason = null,
        bool isGlobal = false)
    {
        return new BlockedDomain
        {
            Domain = domain.ToLowerInvariant(),
            Category = category,
            Reason = reason,
            IsGlobal = isGlobal,
            IsActive = true
        };
    }
}
