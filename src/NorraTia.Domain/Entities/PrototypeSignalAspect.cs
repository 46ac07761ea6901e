using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a specific signal aspect (clear, stop, etc.)
/// that can be observed and recorded during signal spotting
/// </summary>
public class PrototypeSignalAspect : BaseEntity
{
    public Guid SignalingSystemId { get; private set; }
    public virtual SignalingSystem SignalingSystem { get; private set; } = null!;

    /// <summary>
    /// Canonical aspect code (e.g., "clear", "stop", "approach_climb", "slow_restricting")
    /// </summary>
    public string Code { get; private set; } = string.Empty;

    /// <summary>
    /// Display name in English
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Localized name in the rulebook's language
    /// </summary>
    public string? NameLocalized { get; private set; }

    /// <summary>
    /// Rule number reference in the signaling manual
    /// </summary>
    public string? RuleNumber { get; private set; }

    /// <summary>
    /// Detailed description of what the aspect means
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Maximum speed allowed in MPH (if applicable)
    /// </summary>
    public int? MaxSpeedMph { get; private set; }

    /// <summary>
    /// Maximum speed allowed in KPH (for metric systems)
    /// </summary>
    public int? MaxSpeedKph { get; private set; }

    /// <summary>
    /// Speed code identifier (e.g., "limited")
    /// </summary>
    public string? SpeedCode { get; private set; }

    /// <summary>
    /// True if this is an absolute signal (stop) vs advisory (approach)
    /// </summary>
    public bool IsAbsolute { get; private set; }

    /// <summary>
    /// True if the aspect displays a flashing indication
    /// </summary>
    public bool IsFlashing { get; private set; }

    /// <summary>
    /// Lamp configuration description for this aspect (e.g., "1L off, 2L red, 3L red, 4L green")
    /// </summary>
    public string? LampConfiguration { get; private set; }

    /// <summary>
    /// ASCII diagram of the signal aspect
    /// </summary>
    public string? AsciiDiagram { get; private set; }

    /// <summary>
    /// Display sort order
    /// </summary>
    public int SortOrder { get; private set; }

    /// <summary>
    /// Restrictiveness level (higher = more restrictive)
    /// Used to compare which signal aspect is more restrictive
    /// </summary>
    public int Restrictiveness { get; private set; }

    // EF Core constructor
    private PrototypeSignalAspect() : base() { }

    /// <summary>
    /// Only the system ID, code and name are validated; speeds, restrictiveness and sort order
    /// accept any value, including negatives.
    /// </summary>
    public static PrototypeSignalAspect Create(
        Guid signalingSystemId,
        string code,
        string name,
        int restrictiveness,
        int? maxSpeedMph = null,
        int? maxSpeedKph = null,
        string? ruleNumber = null,
        string? nameLocalized = null,
        string? description = null,
        string? speedCode = null,
        bool isAbsolute = false,
        bool isFlashing = false,
        string? lampConfiguration = null,
        int sortOrder = 0)
    {
        if (signalingSystemId == Guid.Empty)
            throw new ArgumentException("Signaling system ID is required", nameof(signalingSystemId));

        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Code is required", nameof(code));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        // Code and Name are stored untrimmed, so callers must match codes exactly, including
        // surrounding whitespace.
        return new PrototypeSignalAspect
        {
            SignalingSystemId = signalingSystemId,
            Code = code,
            Name = name,
            NameLocalized = nameLocalized,
            RuleNumber = ruleNumber,
            Description = description,
            MaxSpeedMph = maxSpeedMph,
            MaxSpeedKph = maxSpeedKph,
            SpeedCode = speedCode,
            IsAbsolute = isAbsolute,
            IsFlashing = isFlashing,
            LampConfiguration = lampConfiguration,
            SortOrder = sortOrder,
            Restrictiveness = restrictiveness,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Determines if this aspect is more restrictive than another
    /// </summary>
    public bool IsMoreRestrictiveThan(PrototypeSignalAspect other)
    {
        // Equal restrictiveness returns false both ways, so two aspects can each be "not more
        // restrictive" than the other. A null other throws NullReferenceException.
        return Restrictiveness > other.Restrictiveness;
    }

    /// <summary>
    /// Determines if this aspect requires the train to stop
    /// </summary>
    public bool RequiresStop => MaxSpeedMph == 0 || MaxSpeedKph == 0 || IsAbsolute;

    /// <summary>
    /// Sets the ASCII diagram representation for this aspect
    /// </summary>
    public void SetAsciiDiagram(string diagram)
    {
        // Null or empty is accepted and overwrites any earlier diagram.
        AsciiDiagram = diagram;
        UpdatedAt = DateTime.UtcNow;
    }
}
