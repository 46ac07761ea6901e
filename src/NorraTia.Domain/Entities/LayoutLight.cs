/*
 * Models a layout light as a persisted record scoped to one organization and one layout. Create
 * checks the layout id, organization id and system name, and starts the light Off. Each later
 * method overwrites its own group of fields and stamps UpdatedAt: names, address, intensity range,
 * state, control source, mimic position and import id. These groups are independent, so no call
 * order is needed after Create. Delete marks the record with a DeletedAt timestamp instead of
 * removing it, and refuses to run twice.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// JMRI Light — a light, optionally driven by a sensor or turnout and carrying intensity/transition settings.
/// </summary>
public class LayoutLight : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string? UserName { get; private set; }
    public string? Comment { get; private set; }
    public string SystemName { get; private set; } = string.Empty;
    public string? LightAddress { get; private set; }
    public string LightType { get; private set; } = "Standard"; // Standard, Variable, etc.
    public string CurrentState { get; private set; } = "Off"; // On, Off
    public int? Intensity { get; private set; }
    public int? MinIntensity { get; private set; }
    public int? MaxIntensity { get; private set; }
    public int? TransitionTime { get; private set; }

    // What drives this light to on/off — either a sensor or a turnout
    public Guid? ControlSensorId { get; private set; }
    public Guid? ControlTurnoutId { get; private set; }

    // Position coordinates for mimic display
    public decimal? X { get; private set; }
    public decimal? Y { get; private set; }

    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    /// <summary>
    /// Private so code outside the class has to go through Create and its required-field checks.
    /// </summary>
    private LayoutLight() { } // EF Core

    public static LayoutLight Create(Guid layoutId, Guid organizationId, string systemName, string? userName = null, string lightType = "Standard")
    {
        // Guid.Empty is rejected for both ids, so Create never returns a light with an empty
        // layout or organization id.
        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(systemName))
            throw new ArgumentException("System name is required", nameof(systemName));

        return new LayoutLight
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            LightType = lightType,
            CurrentState = "Off",
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateNames(string? userName, string? comment)
    {
        UserName = userName;
        Comment = comment;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureAddress(string? lightAddress)
    {
        LightAddress = lightAddress;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Configures intensity control for a variable-intensity light.
    /// </summary>
    public void ConfigureIntensity(int? minIntensity, int? maxIntensity, int? transitionTime = null)
    {
        // All three values are replaced together, so leaving out transitionTime resets it to null
        // rather than keeping the old value.
        MinIntensity = minIntensity;
        MaxIntensity = maxIntensity;
        TransitionTime = transitionTime;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetState(string state, int? intensity = null)
    {
        CurrentState = state;
        // Intensity is only overwritten when a value is passed, so SetState("On") keeps the last
        // intensity. Passing 0 does overwrite it. The value is not checked against MinIntensity or
        // MaxIntensity.
        if (intensity.HasValue)
        {
            Intensity = intensity;
        }
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Configures sensor/turnout-driven control.
    /// </summary>
    public void ConfigureControl(Guid? controlSensorId, Guid? controlTurnoutId)
    {
        // Each call replaces both control links. To change only the sensor, the caller must pass
        // the current turnout id back in, or the turnout link becomes null.
        ControlSensorId = controlSensorId;
        ControlTurnoutId = controlTurnoutId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPosition(decimal x, decimal y)
    {
        X = x;
        Y = y;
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

    public void Update(string systemName, string? userName, string lightType)
    {
        // Only the system name is checked here; userName may be null and lightType is stored as
        // given.
        if (string.IsNullOrWhiteSpace(systemName))
            throw new ArgumentException("System name is required", nameof(systemName));

        SystemName = systemName;
        UserName = userName;
        LightType = lightType;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Delete()
    {
        // A second Delete throws instead of moving DeletedAt forward, so the first deletion time
        // is kept.
        if (DeletedAt.HasValue)
            throw new InvalidOperationException("Light is already deleted");

        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
