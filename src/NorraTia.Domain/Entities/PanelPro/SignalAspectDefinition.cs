/*
 * Describes one aspect of a signal system: its name, optional indication text, a speed limit, its
 * sort position, and optional inline SVG for drawing it. Create ties the aspect to a non-empty
 * system id and requires a name. Update can change everything except the system.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro;

/// <summary>
/// Defines signal aspects (Clear, Approach, Stop, etc.) for a signaling system
/// </summary>
public class SignalAspectDefinition : BaseEntity
{
    // Signal System Context
    public Guid SignalSystemId { get; private set; }
    public virtual SignalSystemDefinition SignalSystem { get; private set; } = null!;

    // Aspect Identity
    public string Name { get; private set; } = string.Empty; // 'Clear', 'Approach', 'Stop'
    public string? Indication { get; private set; }
    /// <summary>
    /// Defaults to 0 when not given, and is not range-checked.
    /// </summary>
    public int SpeedLimit { get; private set; } // MPH

    // Display Order
    public int SortOrder { get; private set; }
    public string? IconSvg { get; private set; } // Embedded SVG for rendering

    // Private constructor for EF Core
    private SignalAspectDefinition() { }

    /// <summary>
    /// Only the system id and the name are validated. The speed limit and sort order accept any
    /// integer.
    /// </summary>
    public static SignalAspectDefinition Create(
        Guid signalSystemId,
        string name,
        string? indication = null,
        int speedLimit = 0,
        int sortOrder = 0,
        string? iconSvg = null)
    {
        if (signalSystemId == Guid.Empty)
            throw new ArgumentException("Signal system ID is required", nameof(signalSystemId));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Aspect name is required", nameof(name));

        return new SignalAspectDefinition
        {
            SignalSystemId = signalSystemId,
            Name = name,
            Indication = indication,
            SpeedLimit = speedLimit,
            SortOrder = sortOrder,
            IconSvg = iconSvg,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces all display fields at once, so passing null for indication or icon clears them.
    /// </summary>
    public void Update(
        string name,
        string? indication,
        int speedLimit,
        int sortOrder,
        string? iconSvg)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Aspect name is required", nameof(name));

        Name = name;
        Indication = indication;
        SpeedLimit = speedLimit;
        SortOrder = sortOrder;
        IconSvg = iconSvg;
        UpdatedAt = DateTime.UtcNow;
    }
}
