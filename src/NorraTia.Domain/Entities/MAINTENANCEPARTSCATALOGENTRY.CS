using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Global parts catalog row used by the work-order PartsUsedJson picker (Arc A1.B).
/// Distinct from <see cref="MaintenancePart"/>, which holds per-organization inventory items
/// with stock levels — this is the read-walk catalog of part codes the maintenance ledger
/// can reference when a work order writes a JSON parts list.
/// </summary>
/// <remarks>
/// Money invariant: <see cref="BaseCostMicroCents"/> is stored as a Int64 micro-cent integer
/// matching the project-wide convention locked by the carousel migration arc. Convert with
/// <see cref="NorraTia.Domain.Helpers.MoneyConverter"/> at the API boundary only.
/// </remarks>
public class MaintenancePartsCatalogEntry : BaseEntity
{
    /// <summary>Humanised identifier, e.g. <c>"BRK-SHOE-A30"</c>. Unique.</summary>
    public string PartCode { get; private set; } = string.Empty;

    /// <summary>Display name surfaced in the picker UI.</summary>
    public string PartName { get; private set; } = string.Empty;

    /// <summary>Free-text grouping bucket — e.g. <c>"Brake"</c>, <c>"Coupler"</c>,
    /// <c>"Truck Bolster"</c>, <c>"Journal Bearing"</c>. Phase A1.D consumes this for the
    /// per-era cost multiplier policy.</summary>
    public string Category { get; private set; } = string.Empty;

    /// <summary>Micro-cents (1 USD = 100,000,000 micro-cents). Era-neutral base cost before
    /// the era cost multiplier ladder applies. All historic catalog costs normalised to 1965
    /// USD per the Arc A2 plan.</summary>
    public long BaseCostMicroCents { get; private set; }

    /// <summary>Era cost multiplier. 1.0 = era-neutral baseline; values &gt;1 inflate to
    /// applicable era (e.g. Steam-era axle bearings × 1.15). Multiplier ladder seeded in
    /// Phase A1.D; per-row override allowed for exceptional parts.</summary>
    public decimal EraAdjustmentFactor { get; private set; } = 1m;

    /// <summary>Free-text preferred supplier display name. Distinct supplier management system
    /// deferred per Arc A1 plan — for now this is a single string field.</summary>
    public string? PreferredSupplier { get; private set; }

    /// <summary>Lead time in days from order placement to receipt-at-shop. NULL = on-shelf /
    /// unknown.</summary>
    public int? LeadTimeDays { get; private set; }

    /// <summary>Optional longer-form notes shown alongside the picker entry.</summary>
    public string? Description { get; private set; }

    private MaintenancePartsCatalogEntry() { } // EF Core

    public static MaintenancePartsCatalogEntry Create(
        string partCode,
        string partName,
        string category,
        long baseCostMicroCents,
        decimal eraAdjustmentFactor = 1m,
        string? preferredSupplier = null,
        int? leadTimeDays = null,
        string? description = null)
    {
        ValidatePartCode(partCode);
        ValidatePartName(partName);
        ValidateCategory(category);
        ValidateCost(baseCostMicroCents, eraAdjustmentFactor);
        ValidateLeadTime(leadTimeDays);

        return new MaintenancePartsCatalogEntry
        {
            PartCode = partCode.Trim(),
            PartName = partName.Trim(),
            Category = category.Trim(),
            BaseCostMicroCents = baseCostMicroCents,
            EraAdjustmentFactor = eraAdjustmentFactor,
            PreferredSupplier = NormaliseOptional(preferredSupplier),
            LeadTimeDays = leadTimeDays,
            Description = NormaliseOptional(description),
        };
    }

    public void UpdateCost(long baseCostMicroCents, decimal eraAdjustmentFactor)
    {
        ValidateCost(baseCostMicroCents, eraAdjustmentFactor);
        BaseCostMicroCents = baseCostMicroCents;
        EraAdjustmentFactor = eraAdjustmentFactor;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateSupplierAndLeadTime(string? preferredSupplier, int? leadTimeDays)
    {
        ValidateLeadTime(leadTimeDays);
        PreferredSupplier = NormaliseOptional(preferredSupplier);
        LeadTimeDays = leadTimeDays;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCategory(string category)
    {
        ValidateCategory(category);
        Category = category.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDescription(string? description)
    {
        Description = NormaliseOptional(description);
        UpdatedAt = DateTime.UtcNow;
    }

    private static void ValidatePartCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("PartCode is required", nameof(value));
    }

    private static void ValidatePartName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("PartName is required", nameof(value));
    }

    private static void ValidateCategory(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Category is required", nameof(value));
    }

    private static void ValidateCost(long baseCost, decimal adjustment)
    {
        if (baseCost < 0)
            throw new ArgumentException("BaseCostMicroCents must be non-negative", nameof(baseCost));
        if (adjustment < 0m)
            throw new ArgumentException("EraAdjustmentFactor must be non-negative", nameof(adjustment));
    }

    private static void ValidateLeadTime(int? leadTime)
    {
        if (leadTime.HasValue && leadTime.Value < 0)
            throw new ArgumentException("LeadTimeDays must be non-negative when set", nameof(leadTime));
    }

    private static string? NormaliseOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
