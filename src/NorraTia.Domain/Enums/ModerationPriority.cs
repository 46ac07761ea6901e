namespace NorraTia.Domain.Enums;

/// <summary>
/// Priority levels for moderation cases.
/// </summary>
public enum ModerationPriority
{
    /// <summary>Low priority - Routine content, minor violations.</summary>
    Low = 0,

    /// <summary>Normal priority - Standard moderation queue.</summary>
    Normal = 1,

    /// <summary>High priority - User reports, multiple violations.</summary>
    High = 2,

    /// <summary>Critical priority - Severe violations, immediate action needed.</summary>
    Critical = 3
}
