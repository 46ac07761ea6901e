/*
 * Reference entity for a modelling scale, holding ratio, gauge and size text, a popularity flag
 * and a sort position.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class Scale : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Ratio { get; set; }
    public string? Gauge { get; set; }
    public string? ModelSize { get; set; }
    public bool IsPopular { get; set; }
    public int SortOrder { get; set; }
}
