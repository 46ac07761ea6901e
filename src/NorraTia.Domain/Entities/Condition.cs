using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Condition entity for equipment grading and valuation
/// </summary>
public class Condition : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Signed percentage applied to a value, e.g. -20 with 100.00 gives 80.00.
    /// </summary>
    public int ValueModifier { get; set; } // Percentage modifier for value (e.g., +10, -20)
    /// <summary>
    /// Ordering key for listing grades.
    /// </summary>
    public int SortOrder { get; set; }

    public Condition()
    {
    }
}
