using NorraTia.SharedKernel;
using System.Collections.Generic;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a DCC consist - multiple locomotives operating as a single unit.
/// Can be linked to a layout for specific configurations or be global.
/// </summary>
public class LocomotiveConsist : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Optional link to a specific layout. Null means the consist is global.
    /// </summary>
    public Guid? LayoutId { get; private set; }

    /// <summary>
    /// User-friendly name for the consist (e.g., "SD40s", "PRR E7 Set", "Local Freight Pusher")
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Optional description of the consist's purpose or configuration
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// The consist address to be programmed in the lead locomotive (1-127)
    /// </summary>
    public int? ConsistAddress { get; private set; }

    /// <summary>
    /// Type of DCC consisting: Basic, Advanced, or CommandStation
    /// </summary>
    public string ConsistType { get; private set; } = "Basic"; // "Basic", "Advanced" or "CommandStation"

    /// <summary>
    /// The lead locomotive that holds the consist address
    /// </summary>
    public Guid? LeadLocomotiveId { get; private set; }
    public virtual RollingStock? LeadLocomotive { get; private set; }

    /// <summary>
    /// Whether the consist is currently active/operational
    /// </summary>
    public bool IsActive { get; private set; } = true;

    // Navigation properties
    public virtual ICollection<LocomotiveConsistMember> Members { get; private set; } = new List<LocomotiveConsistMember>();

    private LocomotiveConsist() { } // EF Core

    public static LocomotiveConsist Create(
        Guid organizationId,
        string name,
        string consistType = "Basic",
        int? consistAddress = null,
        Guid? layoutId = null)
    {
        // Name is required but stored untrimmed.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Consist name is required", nameof(name));

        // The comparison is case-sensitive, so "basic" is rejected.
        if (consistType != "Basic" && consistType != "Advanced" && consistType != "CommandStation")
            throw new ArgumentException("ConsistType must be Basic, Advanced, or CommandStation", nameof(consistType));

        // Same 1 to 127 range as UpdateConsistAddress; null means no consist address.
        if (consistAddress.HasValue && (consistAddress < 1 || consistAddress > 127))
            throw new ArgumentOutOfRangeException(nameof(consistAddress), "Consist address must be between 1 and 127");

        return new LocomotiveConsist
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            Name = name,
            ConsistType = consistType,
            ConsistAddress = consistAddress,
            LayoutId = layoutId,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// There is no check that the locomotive is a member of this consist or is not Guid.Empty.
    /// </summary>
    public void SetLeadLocomotive(Guid locomotiveId)
    {
        LeadLocomotiveId = locomotiveId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateConsistAddress(int? address)
    {
        if (address.HasValue && (address < 1 || address > 127))
            throw new ArgumentOutOfRangeException(nameof(address), "Consist address must be between 1 and 127");

        ConsistAddress = address;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Consist name is required", nameof(name));

        Name = name;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDescription(string? description)
    {
        Description = description;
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

    /// <summary>
    /// Soft delete that also clears the lead. A second call throws, unlike Location.Delete. Member
    /// rows are not touched here.
    /// </summary>
    public void Dissolve()
    {
        if (DeletedAt.HasValue)
            throw new InvalidOperationException("Consist is already dissolved");

        IsActive = false;
        LeadLocomotiveId = null;
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
