namespace NorraTia.Application.DTOs.RailCommand.Engineering;

/// <summary>
/// One MOW parts/inventory item.
/// </summary>
public sealed record MowAssetInventoryDto
{
    public Guid Id { get; init; }
    public string PublicId { get; init; } = string.Empty;
    public Guid LayoutId { get; init; }
    /// <summary>
    /// These text fields default to empty strings rather than null.
    /// </summary>
    public string AssetKind { get; init; } = string.Empty;
    public string LocationName { get; init; } = string.Empty;
    public decimal QtyOnHand { get; init; }
    public string Unit { get; init; } = string.Empty;
    /// <summary>
    /// Nullable. This record never recomputes IsBelowReorder from QtyOnHand and this value, so the
    /// flag holds whatever the producer set.
    /// </summary>
    public decimal? ReorderLevel { get; init; }
    public Guid? EdgeId { get; init; }

    /// <summary>
    /// Marks the item as low on stock relative to <see cref="ReorderLevel"/>.
    /// </summary>
    public bool IsBelowReorder { get; init; }
}
