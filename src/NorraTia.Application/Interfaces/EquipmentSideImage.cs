#nullable enable
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of resolving a renderable image URL for a piece of rolling stock.
/// Consumers may apply a CSS <c>scaleX(-1)</c> when
/// <see cref="ShouldMirror"/> is true, or simply render the URL as-is.
/// </summary>
public class EquipmentSideImage
{
    /// <summary>
    /// Empty when unset, so check before rendering.
    /// </summary>
    public string ImageUrl { get; init; } = string.Empty;
    /// <summary>
    /// True when the source photo faces the other way and should be flipped horizontally.
    /// </summary>
    public bool ShouldMirror { get; init; }
    public PhotoPosition SourcePosition { get; init; }
    public Guid RollingStockId { get; init; }
}
