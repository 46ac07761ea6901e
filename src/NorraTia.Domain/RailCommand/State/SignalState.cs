/*
 * Holds the aspect one signal shows, plus optional system-specific details: speed limit, system
 * code, rule reference and reason. Create and SetAspect set a plain enum aspect and clear those
 * details. FromSnapshot restores every field as stored and derives the enum from the stored code.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.State;

/// <summary>
/// Displayed aspect of one signal. <see cref="AspectCode"/> is the aspect's name, so a snapshot
/// restores <see cref="Aspect"/> from it.
/// </summary>
public sealed class SignalState
{
    public SignalAspect Aspect { get; private set; }
    public string AspectCode { get; private set; } = string.Empty;
    public string AspectName { get; private set; } = string.Empty;
    public int? MaxSpeedMph { get; private set; }
    public bool IsStop { get; private set; }
    public bool IsAbsolute { get; private set; }
    public string? SystemCode { get; private set; }
    public string? RuleReference { get; private set; }
    public string? Reason { get; private set; }

    private SignalState() { }

    public static SignalState Create(SignalAspect aspect)
    {
        var state = new SignalState();
        state.SetAspect(aspect);
        return state;
    }

    public static SignalState FromSnapshot(
        string aspectCode,
        string aspectName,
        int? maxSpeedMph,
        bool isStop,
        bool isAbsolute,
        string? systemCode,
        string? ruleReference,
        string? reason)
    {
        // Parsing ignores case. A code that names no SignalAspect member makes Aspect fall back to
        // Stop, while AspectCode and IsStop keep their stored values, so they can disagree with
        // Aspect.
        return new SignalState
        {
            Aspect = Enum.TryParse(aspectCode, true, out SignalAspect aspect) ? aspect : SignalAspect.Stop,
            AspectCode = aspectCode,
            AspectName = aspectName,
            MaxSpeedMph = maxSpeedMph,
            IsStop = isStop,
            IsAbsolute = isAbsolute,
            SystemCode = systemCode,
            RuleReference = ruleReference,
            Reason = reason
        };
    }

    /// <summary>
    /// Shows a plain aspect; the system-specific details (speed, rule, reason) are cleared.
    /// </summary>
    public void SetAspect(SignalAspect aspect)
    {
        Aspect = aspect;
        AspectCode = aspect.ToString();
        AspectName = aspect.ToString();
        // Only Stop counts as a stop here; IsAbsolute is never set true on this path, only
        // restored from a snapshot.
        IsStop = aspect == SignalAspect.Stop;
        IsAbsolute = false;
        MaxSpeedMph = null;
        SystemCode = null;
        RuleReference = null;
        Reason = null;
    }
}
