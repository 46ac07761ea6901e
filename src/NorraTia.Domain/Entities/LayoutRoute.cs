/*
 * Represents a layout route: a named group of turnout, sensor and signal settings with optional
 * control triggers, sound and operation settings. Create checks the layout id, organization id and
 * system name, and starts the route Inactive. The settings are stored as strings and ids, and this
 * class only records them. CurrentState is changed through Activate and Deactivate, or set to any
 * text with SetState. Delete is a soft delete that can run only once.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// JMRI Route — a named set of turnout/sensor/signal settings executed together, optionally
/// paired with a control turnout/sensor or a sound file.
/// </summary>
public class LayoutRoute : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string? UserName { get; private set; }
    public string? Comment { get; private set; }
    public string SystemName { get; private set; } = string.Empty;
    public string RouteType { get; private set; } = "Standard"; // Standard, Fixed, etc.
    /// <summary>
    /// Turnout, sensor and signal settings are free-form text, taken by ConfigureSettings without
    /// parsing.
    /// </summary>
    public string? TurnoutSettings { get; private set; }
    public string? SensorSettings { get; private set; }
    public string? SignalSettings { get; private set; }
    public Guid? ControlTurnoutId { get; private set; }
    /// <summary>
    /// Stored alongside ControlTurnoutId and replaced together with it in ConfigureControlTurnout.
    /// </summary>
    public string? ControlTurnoutState { get; private set; }
    public Guid? ControlSensorId { get; private set; }
    public string? ControlSensorState { get; private set; }
    public string CurrentState { get; private set; } = "Inactive"; // Active, Inactive
    /// <summary>
    /// PlaySound and SoundFile are set independently; true with no file is allowed.
    /// </summary>
    public bool PlaySound { get; private set; }
    public string? SoundFile { get; private set; }
    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    // "Dispatcher" | "Manual" | "Local", or null.
    public string? OperationMode { get; private set; }

    // Optional JSON array of block ids included in this route.
    public string? IncludeBlocksJson { get; private set; }

    // Optional train description override.
    public Guid? TrainDescriptionId { get; private set; }

    private LayoutRoute() { } // EF Core

    public static LayoutRoute Create(Guid layoutId, Guid organizationId, string systemName, string? userName = null, string routeType = "Standard")
    {
        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(systemName))
            throw new ArgumentException("System name is required", nameof(systemName));

        // The route starts Inactive regardless of routeType.
        return new LayoutRoute
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            RouteType = routeType,
            CurrentState = "Inactive",
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateNames(string? userName, string? comment)
    {
        UserName = userName;
        Comment = comment;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureSettings(string? turnoutSettings, string? sensorSettings, string? signalSettings)
    {
        // All three are replaced on each call, so passing null for one clears it even when the
        // others are unchanged.
        TurnoutSettings = turnoutSettings;
        SensorSettings = sensorSettings;
        SignalSettings = signalSettings;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureControlTurnout(Guid? controlTurnoutId, string? controlTurnoutState)
    {
        ControlTurnoutId = controlTurnoutId;
        ControlTurnoutState = controlTurnoutState;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureControlSensor(Guid? controlSensorId, string? controlSensorState)
    {
        ControlSensorId = controlSensorId;
        ControlSensorState = controlSensorState;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureSound(bool playSound, string? soundFile = null)
    {
        PlaySound = playSound;
        // SoundFile defaults to null, so ConfigureSound(true) without a file clears any file set
        // earlier.
        SoundFile = soundFile;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetState(string state)
    {
        // Any string is accepted here, while Activate and Deactivate only ever write "Active" or
        // "Inactive".
        CurrentState = state;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        CurrentState = "Active";
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        CurrentState = "Inactive";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set JMRI import ID for tracking
    /// </summary>
    public void SetJmriImportId(string jmriImportId)
    {
        JmriImportId = jmriImportId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the operation mode ("Dispatcher" | "Manual" | "Local", or null), the included blocks and the
    /// train description override. <paramref name="includeBlocksJson"/> and
    /// <paramref name="trainDescriptionId"/> are optional — pass null for either to leave that field unset.
    /// </summary>
    public void SetOperationConfig(string? operationMode, string? includeBlocksJson, Guid? trainDescriptionId)
    {
        // The pattern lets null through and rejects any text other than the three exact,
        // case-sensitive names. "manual" throws, and so does an empty string.
        if (operationMode is not null and not "Dispatcher" and not "Manual" and not "Local")
            throw new ArgumentException("OperationMode must be 'Dispatcher', 'Manual', or 'Local'.", nameof(operationMode));

        OperationMode = operationMode;
        // The block list and description id are overwritten even when null, so a call that passes
        // only a mode clears both.
        IncludeBlocksJson = includeBlocksJson;
        TrainDescriptionId = trainDescriptionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Update(string systemName, string? userName, string routeType)
    {
        // Only the system name is checked; userName and routeType are stored as given.
        if (string.IsNullOrWhiteSpace(systemName))
            throw new ArgumentException("System name is required", nameof(systemName));

        SystemName = systemName;
        UserName = userName;
        RouteType = routeType;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Delete()
    {
        // Throws on a second call so the first DeletedAt stays as it was.
        if (DeletedAt.HasValue)
            throw new InvalidOperationException("Route is already deleted");

        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
