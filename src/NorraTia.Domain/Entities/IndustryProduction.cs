using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks how much freight an industry produces or receives.
/// Includes seasonal variation, economic conditions, and organization-specific factors.
/// </summary>
public class IndustryProduction : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutIndustryId { get; set; }
    public CommodityType CommodityType { get; private set; }

    /// <summary>True if this industry ships products out, false if it receives them</summary>
    public bool IsProducer { get; private set; }

    /// <summary>Base volume in tons per day before modifiers</summary>
    public decimal BaseVolumePerDay { get; private set; }

    /// <summary>Seasonal multiplier: 0.5 (slow season) to 2.0 (peak season). Default 1.0 (neutral)</summary>
    public decimal SeasonalMultiplier { get; private set; } = 1.0m;

    /// <summary>Economic multiplier: 0.5 (recession) to 1.5 (boom). Default 1.0 (neutral)</summary>
    public decimal EconomicMultiplier { get; private set; } = 1.0m;

    /// <summary>Industry health: 0.0 (closed) to 1.0 (healthy). Default 1.0</summary>
    public decimal HealthIndex { get; private set; } = 1.0m;

    /// <summary>Tons per rail car for load calculation (varies by commodity)</summary>
    public decimal TonsPerCar { get; private set; }

    /// <summary>Whether this production record is active</summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>Priority level for shipment generation (1-100, higher = more shipments)</summary>
    public int Priority { get; private set; } = 50;

    // Navigation
    public virtual LayoutIndustry? LayoutIndustry { get; set; }

    // Private constructor for EF Core
    private IndustryProduction() { }

    public static IndustryProduction Create(
        Guid organizationId,
        Guid layoutIndustryId,
        CommodityType commodityType,
        bool isProducer,
        decimal baseVolumePerDay,
        decimal? tonsPerCar = null,
        string? createdBy = null)
    {
        var production = new IndustryProduction
        {
            OrganizationId = organizationId,
            LayoutIndustryId = layoutIndustryId,
            CommodityType = commodityType,
            IsProducer = isProducer,
            BaseVolumePerDay = baseVolumePerDay,
            TonsPerCar = tonsPerCar ?? GetDefaultTonsPerCar(commodityType)
        };
        production.CreatedAt = DateTime.UtcNow;
        production.CreatedBy = createdBy;
        return production;
    }

    /// <summary>
    /// Calculates current actual volume based on all modifiers
    /// </summary>
    public decimal GetActualVolumePerDay()
    {
        // An inactive record yields zero regardless of the stored base volume and multipliers.
        if (!IsActive) return 0;
        // Example: 200 t/day at seasonal 1.5, economic 0.8 and health 0.5 gives 200 × 1.5 × 0.8 ×
        // 0.5 = 120 t/day.
        return BaseVolumePerDay * SeasonalMultiplier * EconomicMultiplier * HealthIndex;
    }

    /// <summary>
    /// Calculates how many rail cars are needed per day
    /// </summary>
    public int GetCarloadsPerDay()
    {
        // Guards division by zero; TonsPerCar is not validated on Create, so a zero or negative
        // override lands here.
        if (TonsPerCar <= 0) return 0;
        // Rounds up so a partial load still needs a whole car: 120 t at 100 t per car gives 2
        // cars, not 1.2.
        return (int)Math.Ceiling(GetActualVolumePerDay() / TonsPerCar);
    }

    /// <summary>
    /// Updates base volume per day
    /// </summary>
    public void UpdateBaseVolume(decimal volumePerDay)
    {
        // Negative volumes are stored as zero rather than rejected.
        BaseVolumePerDay = Math.Max(0, volumePerDay);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Applies seasonal adjustment (0.5-2.0x typical range)
    /// </summary>
    public void ApplySeasonalMultiplier(decimal multiplier)
    {
        // The clamp range is 0 to 3, wider than the 0.5 to 2.0 typical range described on the
        // property; zero is allowed and yields no volume.
        SeasonalMultiplier = Math.Clamp(multiplier, 0.0m, 3.0m);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Applies economic condition adjustment (0.5-1.5x typical range)
    /// </summary>
    public void ApplyEconomicMultiplier(decimal multiplier)
    {
        // Clamped to 0 to 2, wider than the 0.5 to 1.5 typical range on the property.
        EconomicMultiplier = Math.Clamp(multiplier, 0.0m, 2.0m);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates industry health index (0.0 = shutdown, 1.0 = fully healthy)
    /// </summary>
    public void UpdateHealthIndex(decimal health)
    {
        // Health is clamped rather than rejected, so out-of-range input silently becomes 0 or 1.
        HealthIndex = Math.Clamp(health, 0.0m, 1.0m);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets whether this production record is active
    /// </summary>
    public void SetActive(bool active)
    {
        IsActive = active;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates shipment priority (1-100)
    /// </summary>
    public void SetPriority(int priority)
    {
        // Out-of-range priorities are clamped to the nearest bound instead of throwing.
        Priority = Math.Clamp(priority, 1, 100);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Fallback used only when Create receives no explicit tons-per-car; unlisted commodities get
    /// 30 tons.
    /// </summary>
    private static decimal GetDefaultTonsPerCar(CommodityType type) => type switch
    {
        CommodityType.Coal => 100m,          // Coal hopper: 100 tons
        CommodityType.Grain => 100m,          // Grain hopper: 100 tons
        CommodityType.Ore => 90m,             // Ore car: 90 tons
        CommodityType.Aggregates => 80m,      // Gravel/sand: 80 tons
        CommodityType.Petroleum => 25m,       // Tank car gallons: 25 tons equiv
        CommodityType.Chemicals => 20m,       // Chemical tank: 20 tons equiv
        CommodityType.Container => 15m,        // Container: varies by load
        CommodityType.Trailer => 18m,          // Trailer: varies by load
        CommodityType.Automotive => 8m,        // Autoparts in boxcar: 8 tons
        CommodityType.Lumber => 40m,           // Lumber car: 40 tons
        CommodityType.Steel => 60m,            // Steel coil/pipe car: 60 tons
        CommodityType.Paper => 50m,            // Newsprint: 50 tons
        CommodityType.Merchandise => 30m,      // General freight: 30 tons
        _ => 30m
    };

    /// <summary>
    /// Marks this production record as deleted.
    /// </summary>
    public void Delete(string? deletedBy = null)
    {
        // Soft delete: the row keeps its data and only the deletion stamp is set.
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
