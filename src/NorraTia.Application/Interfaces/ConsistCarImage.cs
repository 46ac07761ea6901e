#nullable enable
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// One car in a length-ordered strip. Single-unit strips contain just
/// one item; consist strips contain one item per unique
/// <c>RollingStock</c> in the source scans.
/// </summary>
public class ConsistCarImage
{
    /// <summary>
    /// Place in the length-ordered strip; a single-unit strip has only one item.
    /// </summary>
    public int Position { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public bool IsLocomotive { get; init; }
    public Guid RollingStockId { get; init; }
    public RollingStockType EquipmentType { get; init; }
    /// <summary>
    /// Never null once built; the null-forgiving default relies on every creator setting it.
    /// </summary>
    public EquipmentSideImage Image { get; init; } = null!;
}
