using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a railroad organization in the system
/// </summary>
public class Railroad : BaseEntity
{
    /// <summary>
    /// Railroad name (e.g., "Union Pacific", "BNSF Railway")
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Whether this railroad is active in the system
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Railroad reporting mark (e.g., "UP", "BNSF")
    /// </summary>
    public string? ReportingMark { get; set; }

    /// <summary>
    /// Type of railroad (Class I, Class II, Class III, Shortline, Terminal, Museum, etc.)
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// Geographic region of operation
    /// </summary>
    public string? Region { get; set; }

    /// <summary>
    /// Historical era of operation (e.g., "1950s", "1990s", "2000s")
    /// </summary>
    public string? Era { get; set; }

    /// <summary>
    /// Sort order for UI display (alphabetical or by other criteria)
    /// </summary>
    public int SortOrder { get; set; }
}
