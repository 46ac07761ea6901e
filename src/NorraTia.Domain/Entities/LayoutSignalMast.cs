using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a signal mast (groups several heads into one display) on a Layout.
/// JMRI SignalMast analog.
/// </summary>
public class LayoutSignalMast : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string SystemName { get; private set; } = string.Empty;
    public string? UserName { get; private set; }
    public string? Comment { get; private set; }

    /// <summary>
    /// Which aspect table to use when decoding a requested aspect into head
    /// states.
    /// </summary>
    public string? SignalSystem { get; private set; }

    /// <summary>
    /// The aspect keys this mast can display, comma-separated
    /// (e.g. "Stop,Proceed,ApproachSlow").
    /// </summary>
    public string? AllowedAspects { get; private set; }

    /// <summary>
    /// Comma-separated ordered list of SignalHead ids that compose this
    /// mast.
    /// </summary>
    public string? AssociatedSignalHeadIds { get; private set; }

    public string MastType { get; private set; } = string.Empty;
    /// <summary>
    /// A new mast starts at Stop. Nothing checks that Stop is in AllowedAspects.
    /// </summary>
    public string CurrentAspect { get; private set; } = "Stop";

    public decimal? X { get; private set; }
    public decimal? Y { get; private set; }
    public decimal? Rotation { get; private set; }

    /// <summary>
    /// Mast classification: Home, Distant, Repeater or Dwarf (null when unset).
    /// </summary>
    public string? Role { get; private set; }
    /// <summary>
    /// Set only together with Role, through SetMastClassification.
    /// </summary>
    public Guid? MastTypeId { get; private set; }

    /// <summary>Sets the rule-semantics classification. role must be 'Home', 'Distant',
    /// 'Repeater' or 'Dwarf' (or null to clear).</summary>
    public void SetMastClassification(string? role, Guid? mastTypeId)
    {
        // The comparison is exact and case-sensitive, so "home" or " Home" throws. Null clears the
        // role.
        if (role is not null && role != "Home" && role != "Distant" && role != "Repeater" && role != "Dwarf")
        {
            throw new ArgumentException("Role must be 'Home', 'Distant', 'Repeater', or 'Dwarf'.", nameof(role));
        }

        Role = role;
        // Stored without checking, including Guid.Empty.
        MastTypeId = mastTypeId;
        UpdatedAt = DateTime.UtcNow;
    }

    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    // EF Core constructor
    private LayoutSignalMast() { }

    public static LayoutSignalMast Create(
        Guid layoutId,
        Guid organizationId,
        string systemName,
        string mastType,
        string? userName = null,
        string? signalSystem = null)
    {
        if (layoutId == Guid.Empty)
        {
            throw new ArgumentException("Layout ID is required", nameof(layoutId));
        }

        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        }

        if (string.IsNullOrWhiteSpace(systemName))
        {
            throw new ArgumentException("System name is required", nameof(systemName));
        }

        // Blank mastType is rejected here. signalSystem may be null and is stored without
        // checking.
        if (string.IsNullOrWhiteSpace(mastType))
        {
            throw new ArgumentException("Mast type is required", nameof(mastType));
        }

        return new LayoutSignalMast
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            MastType = mastType,
            SignalSystem = signalSystem,
            CurrentAspect = "Stop",
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateNames(string? userName, string? comment)
    {
        UserName = userName;
        Comment = comment;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stored as given. Aspects are not parsed, and entries are not checked for duplicates.
    /// </summary>
    public void ConfigureAspects(string? allowedAspects)
    {
        AllowedAspects = allowedAspects;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Nothing checks that the ids are well formed, that they are heads on this layout, or that
    /// they are in order.
    /// </summary>
    public void AssociateSignalHeads(string? signalHeadIds)
    {
        AssociatedSignalHeadIds = signalHeadIds;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Not checked against AllowedAspects, so any string becomes the current aspect.
    /// </summary>
    public void SetAspect(string aspect)
    {
        CurrentAspect = aspect;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPosition(decimal x, decimal y, decimal? rotation = null)
    {
        X = x;
        Y = y;
        Rotation = rotation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetJmriImportId(string? jmriImportId)
    {
        JmriImportId = jmriImportId;
        UpdatedAt = DateTime.UtcNow;
    }
}
