/*
 * Models one signal head on a layout: its names, type, one output address per aspect, its
 * displayed and default aspects, and its drawn position. Create validates the layout and
 * organization ids and the system name, and it starts the head showing "Dark" with "Red" as the
 * default. Mutators overwrite their fields and stamp UpdatedAt with the UTC time, and Delete
 * soft-deletes through DeletedAt, throwing on a second call.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a physical signal head (one light assembly) on a Layout.
/// JMRI SignalHead analog.
/// </summary>
public class LayoutSignalHead : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string SystemName { get; private set; } = string.Empty;
    public string? UserName { get; private set; }
    public string? Comment { get; private set; }

    /// <summary>Head kind, e.g. Single | Double | Triple | Quad.</summary>
    public string SignalType { get; private set; } = "Single";

    /// <summary>
    /// Each address is set only through ConfigureAddresses and is stored as given, with no format
    /// check.
    /// </summary>
    public string? GreenAddress { get; private set; }
    public string? YellowAddress { get; private set; }
    public string? RedAddress { get; private set; }
    public string? FlashYellowAddress { get; private set; }
    public string? FlashGreenAddress { get; private set; }
    public string? DarkAddress { get; private set; }
    public string? LunarAddress { get; private set; }

    /// <summary>
    /// Currently displayed aspect.
    /// </summary>
    public string CurrentAspect { get; private set; } = "Dark";
    /// <summary>
    /// Changed only by Update; SetAspect changes CurrentAspect and leaves this value alone.
    /// </summary>
    public string DefaultAspect { get; private set; } = "Red";

    public decimal? X { get; private set; }
    public decimal? Y { get; private set; }
    public decimal? Rotation { get; private set; }

    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    // EF Core constructor
    private LayoutSignalHead() { }

    /// <summary>
    /// signalType is stored without a check against the listed kinds, and systemName is kept
    /// untrimmed.
    /// </summary>
    public static LayoutSignalHead Create(
        Guid layoutId,
        Guid organizationId,
        string systemName,
        string? userName = null,
        string signalType = "Single")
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

        return new LayoutSignalHead
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            SignalType = signalType,
            CurrentAspect = "Dark",
            DefaultAspect = "Red",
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
    /// Replaces all seven addresses in one call, so any optional address left out is reset to null;
    /// for example, passing only green, yellow and red clears an earlier dark address.
    /// </summary>
    public void ConfigureAddresses(
        string? greenAddress,
        string? yellowAddress,
        string? redAddress,
        string? flashYellowAddress = null,
        string? flashGreenAddress = null,
        string? darkAddress = null,
        string? lunarAddress = null)
    {
        GreenAddress = greenAddress;
        YellowAddress = yellowAddress;
        RedAddress = redAddress;
        FlashYellowAddress = flashYellowAddress;
        FlashGreenAddress = flashGreenAddress;
        DarkAddress = darkAddress;
        LunarAddress = lunarAddress;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Accepts any string, with no check against the head's type or its configured addresses.
    /// </summary>
    public void SetAspect(string aspect)
    {
        CurrentAspect = aspect;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Omitting rotation sets Rotation to null rather than keeping the old value, and this method
    /// cannot clear X or Y.
    /// </summary>
    public void SetPosition(decimal x, decimal y, decimal? rotation = null)
    {
        X = x;
        Y = y;
        Rotation = rotation;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Passing null clears the import id.
    /// </summary>
    public void SetJmriImportId(string? jmriImportId)
    {
        JmriImportId = jmriImportId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the core, user-editable identity fields (SystemName, UserName, SignalType,
    /// DefaultAspect). Addresses, CurrentAspect and position are left untouched.
    /// </summary>
    public void Update(string systemName, string? userName, string signalType, string defaultAspect)
    {
        // Only systemName is validated; signalType and defaultAspect are stored as given, and
        // Comment is left for UpdateNames.
        if (string.IsNullOrWhiteSpace(systemName))
        {
            throw new ArgumentException("System name is required", nameof(systemName));
        }

        SystemName = systemName;
        UserName = userName;
        SignalType = signalType;
        DefaultAspect = defaultAspect;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft-deletes this signal head (sets DeletedAt).
    /// </summary>
    public void Delete()
    {
        // Same soft-delete rule as LayoutSensor: DeletedAt is set once, and a repeat call throws
        // InvalidOperationException.
        if (DeletedAt.HasValue)
        {
            throw new InvalidOperationException("Signal head is already deleted");
        }

        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
