/*
 * Names a set of sound events for an organization, and Events holds its RcSoundProfileEvent rows.
 * Create and SetDetails apply the same rule to the name: it must not be blank and is stored
 * trimmed. The description is kept exactly as passed, null included.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class RcSoundProfile : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }

    /// <summary>
    /// Starts as an empty list so a new profile can be enumerated without a null check; no method
    /// here adds to it.
    /// </summary>
    public virtual ICollection<RcSoundProfileEvent> Events { get; private set; } = new List<RcSoundProfileEvent>();

    private RcSoundProfile() { }

    public static RcSoundProfile Create(Guid organizationId, string name, string? description = null)
    {
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required.", nameof(name));
        }

        return new RcSoundProfile
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Description = description,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetDetails(string name, string? description)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required.", nameof(name));
        }

        Name = name.Trim();
        Description = description;
        UpdatedAt = DateTime.UtcNow;
    }
}
