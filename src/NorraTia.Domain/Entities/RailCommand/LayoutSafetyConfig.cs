/*
 * Holds one layout's safety settings: a default fidelity level, three switches for what a
 * violation triggers, and two lock timers in seconds. Create fills in defaults, and
 * UpdateConfiguration replaces all six values in one call.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class LayoutSafetyConfig : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }

    // §5B — Section Protection
    public SafetyFidelityLevel DefaultFidelityLevel { get; private set; }
    public bool ViolationAutoEStop { get; private set; }
    public bool ViolationDispatcherAlert { get; private set; }
    public bool ViolationLogAndScore { get; private set; }
    public int ApproachLockTimerSeconds { get; private set; }
    public int TimeLockTimerSeconds { get; private set; }

    private LayoutSafetyConfig() { }

    public static LayoutSafetyConfig Create(Guid organizationId, Guid layoutId)
    {
        // The defaults are Standard fidelity, all three violation responses switched on, and both
        // timers at 120 seconds, that is, two minutes.
        return new LayoutSafetyConfig
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            DefaultFidelityLevel = SafetyFidelityLevel.Standard,
            ViolationAutoEStop = true,
            ViolationDispatcherAlert = true,
            ViolationLogAndScore = true,
            ApproachLockTimerSeconds = 120,
            TimeLockTimerSeconds = 120,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Every setting is overwritten, so a caller changing one value must pass the current values of
    /// the other five; the timer values are stored as given.
    /// </summary>
    public void UpdateConfiguration(
        SafetyFidelityLevel fidelityLevel,
        bool autoEStop,
        bool dispatcherAlert,
        bool logAndScore,
        int approachLockTimerSeconds,
        int timeLockTimerSeconds)
    {
        DefaultFidelityLevel = fidelityLevel;
        ViolationAutoEStop = autoEStop;
        ViolationDispatcherAlert = dispatcherAlert;
        ViolationLogAndScore = logAndScore;
        ApproachLockTimerSeconds = approachLockTimerSeconds;
        TimeLockTimerSeconds = timeLockTimerSeconds;
        UpdatedAt = DateTime.UtcNow;
    }
}
