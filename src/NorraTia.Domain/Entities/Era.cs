using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

// Era entity for grouping equipment by time period
public class Era : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// No check keeps YearStart at or before YearEnd.
    /// </summary>
    public int YearStart { get; set; }
    public int YearEnd { get; set; }
    public string? Description { get; set; }
    public int SortOrder { get; set; }
}
