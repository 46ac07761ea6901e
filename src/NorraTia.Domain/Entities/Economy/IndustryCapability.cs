namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// A commodity an industry produces/consumes, with optional seasonality
/// (REFACTORING_SPEC §6.6). VolumeUnit is a free string (Tons /
/// Carloads / Bushels …) — a deliberate parallel to the rolling-stock
/// catalog's independent load vocabularies (§6.13 rule 3); a shared unit list
/// is spec-flagged as not existing, so nothing is invented here.
/// </summary>
public class IndustryCapability : BaseEntity, IModelerOverrideEntity
{
    /// <summary>
    /// Not checked for Guid.Empty in Create, unlike the anchor entities.
    /// </summary>
    public Guid EconomyIndustryId { get; private set; }
    public string CommodityCode { get; private set; } = string.Empty;
    public string Direction { get; private set; } = string.Empty;   // FlowDirection
    /// <summary>
    /// Zero is allowed, so a capability can be listed with no volume; only negatives are rejected.
    /// </summary>
    public decimal MonthlyVolume { get; private set; }
    public string VolumeUnit { get; private set; } = string.Empty;
    public string LoadType { get; private set; } = string.Empty;    // LoadType
    /// <summary>
    /// Null means no seasonal curve is applied to MonthlyVolume.
    /// </summary>
    public Guid? SeasonalProfileId { get; private set; }
    /// <summary>
    /// Unlike EconomyNode, a Guid.Empty organization id is not rejected here.
    /// </summary>
    public Guid? OrganizationId { get; private set; }

    public virtual EconomyIndustry? Industry { get; private set; }
    public virtual IndustrySeasonalProfile? SeasonalProfile { get; private set; }

    private IndustryCapability() { } // EF Core

    public static IndustryCapability Create(Guid economyIndustryId, string commodityCode,
        FlowDirection direction, decimal monthlyVolume, string volumeUnit, LoadType loadType,
        Guid? seasonalProfileId, Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(commodityCode)) throw new ArgumentException("CommodityCode required", nameof(commodityCode));
        if (string.IsNullOrWhiteSpace(volumeUnit)) throw new ArgumentException("VolumeUnit required", nameof(volumeUnit));
        if (monthlyVolume < 0) throw new ArgumentException("MonthlyVolume must be non-negative", nameof(monthlyVolume));

        return new IndustryCapability
        {
            EconomyIndustryId = economyIndustryId,
            CommodityCode = commodityCode,
            Direction = direction.ToString(),
            MonthlyVolume = monthlyVolume,
            VolumeUnit = volumeUnit,
            LoadType = loadType.ToString(),
            SeasonalProfileId = seasonalProfileId,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }
}
