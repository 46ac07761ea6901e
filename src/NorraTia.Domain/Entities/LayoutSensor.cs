/*
 * Models one sensor on a layout and holds its names, type, hardware address settings, optional
 * block link, position and last state. Create rejects empty layout or organization ids and a blank
 * system name, and it starts the state at "Unknown"; every mutator after that stamps UpdatedAt
 * with the UTC time. Delete marks the row with DeletedAt rather than removing it, and a second
 * Delete throws.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an Occupancy/Turnout sensor on a Layout.
/// JMRI Sensor analog.
/// </summary>
public class LayoutSensor : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string SystemName { get; private set; } = string.Empty;
    public string? UserName { get; private set; }
    public string? Comment { get; private set; }

    /// <summary>
    /// Sensor kind, e.g. Occupancy | Turnout | Switch | Button.
    /// </summary>
    public string SensorType { get; private set; } = "Occupancy";

    /// <summary>Hardware address of the sensor.</summary>
    public string? SensorAddress { get; private set; }

    /// <summary>
    /// Set only through ConfigureAddress, which resets it to false when the argument is omitted.
    /// </summary>
    public bool InvertedLogic { get; private set; }
    /// <summary>
    /// ConfigureAddress stores this as given, with no range check; it is null until configured and
    /// is reset to null when the argument is omitted.
    /// </summary>
    public int? DebounceMs { get; private set; }

    /// <summary>
    /// The block this sensor is associated with; null when not associated.
    /// </summary>
    public Guid? AssociatedBlockId { get; private set; }

    /// <summary>
    /// SetState accepts any string, and nothing here checks the value against a set of states.
    /// </summary>
    public string CurrentState { get; private set; } = "Unknown";

    public decimal? X { get; private set; }
    public decimal? Y { get; private set; }

    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    // EF Core constructor
    private LayoutSensor() { }

    /// <summary>
    /// Name arguments are stored untrimmed, and sensorType is not checked, so any string becomes
    /// the type.
    /// </summary>
    public static LayoutSensor Create(
        Guid layoutId,
        Guid organizationId,
        string systemName,
        string? userName = null,
        string sensorType = "Occupancy")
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

        return new LayoutSensor
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            SensorType = sensorType,
            CurrentState = "Unknown",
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
    /// Overwrites all three settings, so a call that passes only an address clears an earlier
    /// debounce value and inversion.
    /// </summary>
    public void ConfigureAddress(string? sensorAddress, bool invertedLogic = false, int? debounceMs = null)
    {
        SensorAddress = sensorAddress;
        InvertedLogic = invertedLogic;
        DebounceMs = debounceMs;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetState(string state)
    {
        CurrentState = state;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Passing null unlinks the sensor from its block.
    /// </summary>
    public void AssociateWithBlock(Guid? blockId)
    {
        AssociatedBlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// X and Y stay null until the first call; the parameters are non-nullable, so this method
    /// cannot clear a position.
    /// </summary>
    public void SetPosition(decimal x, decimal y)
    {
        X = x;
        Y = y;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetJmriImportId(string? jmriImportId)
    {
        JmriImportId = jmriImportId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the core, user-editable fields (SystemName, UserName, SensorType).
    /// SensorAddress, InvertedLogic, DebounceMs, X, Y and CurrentState are left untouched.
    /// </summary>
    public void Update(string systemName, string? userName, string sensorType)
    {
        if (string.IsNullOrWhiteSpace(systemName))
        {
            throw new ArgumentException("System name is required", nameof(systemName));
        }

        SystemName = systemName;
        UserName = userName;
        SensorType = sensorType;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft-deletes this sensor (sets DeletedAt).
    /// </summary>
    public void Delete()
    {
        // A repeated delete throws InvalidOperationException instead of being ignored.
        if (DeletedAt.HasValue)
        {
            throw new InvalidOperationException("Sensor is already deleted");
        }

        // DateTime.UtcNow is read twice, so DeletedAt and UpdatedAt can differ by a few ticks.
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
