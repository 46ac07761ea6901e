/*
 * Links one signal head type and one aspect, within one signal system, to the lamps that show it
 * and whether they flash. Create rejects empty system or aspect ids and blank head type or state.
 * After that, only the head state and the flashing flag can change. The head state JSON is checked
 * for blankness only, never parsed.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro;

/// <summary>
/// Maps a signal head type + aspect to visual appearance (which lights are lit)
/// </summary>
public class SignalAppearanceMap : BaseEntity
{
    // Signal System Context
    public Guid SignalSystemId { get; private set; }
    public virtual SignalSystemDefinition SignalSystem { get; private set; } = null!;

    // Signal Head Type
    public string SignalHeadType { get; private set; } = string.Empty; // "2-head", "3-head", etc.
    
    // Aspect Definition
    public Guid AspectDefinitionId { get; private set; }
    public virtual SignalAspectDefinition AspectDefinition { get; private set; } = null!;

    // Appearance Configuration
    public string HeadState { get; private set; } = string.Empty; // JSON array of lit positions
    public bool IsFlashing { get; private set; }

    // Private constructor for EF Core
    private SignalAppearanceMap() { }

    /// <summary>
    /// Guid.Empty counts as missing for both ids. No check here confirms that the aspect belongs to
    /// the same signal system.
    /// </summary>
    public static SignalAppearanceMap Create(
        Guid signalSystemId,
        string signalHeadType,
        Guid aspectDefinitionId,
        string headState,
        bool isFlashing = false)
    {
        if (signalSystemId == Guid.Empty)
            throw new ArgumentException("Signal system ID is required", nameof(signalSystemId));

        if (string.IsNullOrWhiteSpace(signalHeadType))
            throw new ArgumentException("Signal head type is required", nameof(signalHeadType));

        if (aspectDefinitionId == Guid.Empty)
            throw new ArgumentException("Aspect definition ID is required", nameof(aspectDefinitionId));

        if (string.IsNullOrWhiteSpace(headState))
            throw new ArgumentException("Head state JSON is required", nameof(headState));

        return new SignalAppearanceMap
        {
            SignalSystemId = signalSystemId,
            SignalHeadType = signalHeadType,
            AspectDefinitionId = aspectDefinitionId,
            HeadState = headState,
            IsFlashing = isFlashing,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// System, head type and aspect stay fixed. A different head type or aspect means a new map.
    /// </summary>
    public void Update(string headState, bool isFlashing)
    {
        if (string.IsNullOrWhiteSpace(headState))
            throw new ArgumentException("Head state JSON is required", nameof(headState));

        HeadState = headState;
        IsFlashing = isFlashing;
        UpdatedAt = DateTime.UtcNow;
    }
}
