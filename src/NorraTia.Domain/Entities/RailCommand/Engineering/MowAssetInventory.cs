/*
 * Tracks the quantity of one kind of maintenance-of-way material at a named site on a layout,
 * optionally tied to a layout edge. Create checks inputs and trims the labels. AdjustQuantity
 * applies receipts and issues as signed deltas, and SetReorderLevel changes the alert threshold.
 * IsBelowReorder compares quantity and threshold on each read, and both values are kept
 * non-negative.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// Inventory of ballast/ties/rail/other stockpiles on the layout.
/// </summary>
public class MowAssetInventory : BaseEntity, ITenantEntity
{
    public Guid LayoutId { get; private set; }

    public MowAssetKind AssetKind { get; private set; }

    /// <summary>Site label, e.g. "Stockpile MP 234".</summary>
    public string LocationName { get; private set; } = string.Empty;

    /// <summary>
    /// A decimal, so fractional quantities are allowed; Unit is free text and nothing converts
    /// between units.
    /// </summary>
    public decimal QtyOnHand { get; private set; }

    /// <summary>e.g. "cu yd", "ties", "ft", "lb".</summary>
    public string Unit { get; private set; } = string.Empty;

    /// <summary>Low-stock alert threshold.</summary>
    public decimal? ReorderLevel { get; private set; }

    public Guid? EdgeId { get; private set; }
    public virtual LayoutGraphEdge? Edge { get; private set; }

    public Guid OrganizationId { get; set; }

    private MowAssetInventory() { }

    public static MowAssetInventory Create(
        Guid organizationId,
        Guid layoutId,
        MowAssetKind assetKind,
        string locationName,
        decimal qtyOnHand,
        string unit,
        decimal? reorderLevel = null,
        Guid? edgeId = null)
    {
        if (string.IsNullOrWhiteSpace(locationName)) throw new ArgumentException("LocationName is required", nameof(locationName));
        if (string.IsNullOrWhiteSpace(unit)) throw new ArgumentException("Unit is required", nameof(unit));
        // Zero stock is accepted at creation.
        if (qtyOnHand < 0) throw new ArgumentException("QtyOnHand must be >= 0", nameof(qtyOnHand));
        if (reorderLevel.HasValue && reorderLevel.Value < 0) throw new ArgumentException("ReorderLevel must be >= 0", nameof(reorderLevel));

        return new MowAssetInventory
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            AssetKind = assetKind,
            LocationName = locationName.Trim(),
            QtyOnHand = qtyOnHand,
            Unit = unit.Trim(),
            ReorderLevel = reorderLevel,
            EdgeId = edgeId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>Positive delta = receipt, negative delta = issue.</summary>
    public void AdjustQuantity(decimal delta)
    {
        // Example: QtyOnHand 10 with delta -4 gives 6. Delta -12 would give -2 and throws, leaving
        // QtyOnHand at 10 because the check runs before the assignment.
        var newQty = QtyOnHand + delta;
        if (newQty < 0) throw new InvalidOperationException("Adjustment would drive QtyOnHand below zero");
        QtyOnHand = newQty;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetReorderLevel(decimal? reorderLevel)
    {
        // Passing null removes the threshold, which makes IsBelowReorder false whatever the
        // quantity.
        if (reorderLevel.HasValue && reorderLevel.Value < 0) throw new ArgumentException("ReorderLevel must be >= 0", nameof(reorderLevel));
        // With ReorderLevel 5, IsBelowReorder is already true at QtyOnHand 5, since the test is
        // at-or-below.
        ReorderLevel = reorderLevel;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>True when QtyOnHand is at or below the reorder threshold (null threshold -> false).</summary>
    public bool IsBelowReorder => ReorderLevel.HasValue && QtyOnHand <= ReorderLevel.Value;
}
