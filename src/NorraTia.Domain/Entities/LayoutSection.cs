using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a physical section of track on a Layout.
/// Comparable in intent to JMRI Section.
/// </summary>
public class LayoutSection : BaseEntity, ITenantEntity
{
    /// <summary>Tenant isolation key (matches the parent Layout's OrganizationId).</summary>
    public Guid OrganizationId { get; set; }

    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    /// <summary>Internal stable name (JMRI "systemName").</summary>
    public string SystemName { get; private set; } = string.Empty;

    /// <summary>Human-visible name (JMRI "userName"). Optional.</summary>
    public string? UserName { get; private set; }

    public string? Comment { get; private set; }

    /// <summary>
    /// Section kind, e.g. Mainline | Siding | Yard | Turnout | EntryExit | Staging.
    /// </summary>
    public string SectionType { get; private set; } = "Mainline";

    /// <summary>
    /// Direction of travel this section currently allows.
    /// Forward | Reverse | Bidirectional.
    /// </summary>
    public string? Direction { get; private set; }

    /// <summary>
    /// Comma-separated ordered list of member block ids.
    /// </summary>
    public string? BlockIds { get; private set; }

    /// <summary>
    /// Comma-separated list of entry point ids.
    /// </summary>
    public string? EntryPointIds { get; private set; }

    /// <summary>
    /// Signal heads at the section boundary (optional).
    /// </summary>
    public Guid? ForwardBlockingSignalId { get; private set; }
    public Guid? ReverseBlockingSignalId { get; private set; }
    public Guid? ForwardStoppingSignalId { get; private set; }
    public Guid? ReverseStoppingSignalId { get; private set; }

    /// <summary>
    /// Section state:
    ///   Free | Occupied | Stopped | Unknown
    /// </summary>
    public string CurrentState { get; private set; } = "Free";

    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    // EF Core constructor
    private LayoutSection() { }

    public static LayoutSection Create(
        Guid layoutId,
        Guid organizationId,
        string systemName,
        string? userName = null,
        string sectionType = "Mainline")
    {
        // OrganizationId is required here, unlike the rule and binding factories. Both ids must be
        // non-empty.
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

        // Names are stored untrimmed and sectionType is stored unvalidated, so any string is kept,
        // including an empty one.
        return new LayoutSection
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            SectionType = sectionType,
            CurrentState = "Free",
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Both fields are replaced together, so passing null clears that field.
    /// </summary>
    public void UpdateNames(string? userName, string? comment)
    {
        UserName = userName;
        Comment = comment;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The id lists are stored as given. Nothing checks their format, their order or that the ids
    /// exist.
    /// </summary>
    public void ConfigureBlocks(string? blockIds, string? entryPointIds)
    {
        BlockIds = blockIds;
        EntryPointIds = entryPointIds;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Leaving out the stopping ids clears them to null; it does not keep their current values.
    /// </summary>
    public void ConfigureSignals(Guid? forwardBlockingSignalId, Guid? reverseBlockingSignalId,
        Guid? forwardStoppingSignalId = null, Guid? reverseStoppingSignalId = null)
    {
        ForwardBlockingSignalId = forwardBlockingSignalId;
        ReverseBlockingSignalId = reverseBlockingSignalId;
        ForwardStoppingSignalId = forwardStoppingSignalId;
        ReverseStoppingSignalId = reverseStoppingSignalId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Any string is accepted. Nothing restricts it to Free, Occupied, Stopped or Unknown.
    /// </summary>
    public void SetState(string state)
    {
        CurrentState = state;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDirection(string? direction)
    {
        Direction = direction;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetJmriImportId(string? jmriImportId)
    {
        JmriImportId = jmriImportId;
        UpdatedAt = DateTime.UtcNow;
    }
}
