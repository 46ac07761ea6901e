using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// SuperAdmin-set retention policy for historical economy data:
///   1. Default: only keep data for the last N sim days (per EconomyMode)
///   2. Player organization-controlled corridors get BonusDays MORE than the default
///   3. Capacity tiers scale retention when shipment volume grows
/// </summary>
public class SystemRetentionPolicy : BaseEntity, IModelerOverrideEntity
{
    public string EnvironmentName { get; private set; } = string.Empty;

    /// <summary>
    /// JSON dictionary: EconomyMode-name → integer SimDays.
    /// Default: {"Rail":30,"Truck":30,"Ocean":90,"Air":14,"Pipeline":90}.
    /// </summary>
    public string DefaultRetentionByModeJson { get; private set; } = string.Empty;

    /// <summary>Extra days retained for lanes touched by player organizations.</summary>
    public int PlayerCorridorBonusDays { get; private set; }

    /// <summary>How many hops from a player org's home corridors to extend retention.</summary>
    public int PlayerCorridorRadiusHops { get; private set; }

    /// <summary>
    /// JSON array of capacity tiers. Each: { ShipmentRowsThreshold: long, RetentionMultiplier: decimal, Label: string }.
    /// </summary>
    public string CapacityTiersJson { get; private set; } = string.Empty;

    public Guid? LastUpdatedBySuperadminId { get; private set; }
    public DateTime? LastUpdatedSimDate { get; private set; }

    // ─── Modeler customization ───
    public Guid? OrganizationId { get; private set; }

    private SystemRetentionPolicy() { }

    /// <summary>
    /// Builds a policy with the built-in mode days, bonus, radius and capacity tiers; environment
    /// name is trimmed before storing.
    /// </summary>
    public static SystemRetentionPolicy CreateDefault(string environmentName, Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(environmentName))
            throw new ArgumentException("EnvironmentName required", nameof(environmentName));

        return new()
        {
            EnvironmentName = environmentName.Trim(),
            OrganizationId = organizationId,
            DefaultRetentionByModeJson =
                "{\"Rail\":30,\"Truck\":30,\"Ocean\":90,\"Air\":14,\"Pipeline\":90}",
            PlayerCorridorBonusDays = 60,
            PlayerCorridorRadiusHops = 3,
            CapacityTiersJson =
                "[{\"ShipmentRowsThreshold\":50000000,\"RetentionMultiplier\":1.0,\"Label\":\"Normal\"}," +
                "{\"ShipmentRowsThreshold\":100000000,\"RetentionMultiplier\":0.5,\"Label\":\"Pressure\"}," +
                "{\"ShipmentRowsThreshold\":200000000,\"RetentionMultiplier\":0.25,\"Label\":\"Critical\"}]",
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Each null optional leaves its field unchanged; the audit fields and UpdatedAt are written on
    /// every call, even when nothing else changes.
    /// </summary>
    public void UpdateBy(
        Guid superadminId,
        DateTime simDate,
        int? bonusDays = null,
        int? radiusHops = null,
        string? defaultRetentionByModeJson = null,
        string? capacityTiersJson = null)
    {
        if (bonusDays.HasValue)
        {
            // Zero is accepted and turns the corridor bonus off; negative values throw before any
            // field is changed.
            if (bonusDays.Value < 0)
                throw new ArgumentException("BonusDays must be non-negative", nameof(bonusDays));
            PlayerCorridorBonusDays = bonusDays.Value;
        }
        if (radiusHops.HasValue)
        {
            if (radiusHops.Value < 0)
                throw new ArgumentException("RadiusHops must be non-negative", nameof(radiusHops));
            PlayerCorridorRadiusHops = radiusHops.Value;
        }
        // JSON strings are stored without parsing; null, empty or whitespace keeps the current
        // value, so this method cannot clear them.
        if (!string.IsNullOrWhiteSpace(defaultRetentionByModeJson))
            DefaultRetentionByModeJson = defaultRetentionByModeJson;
        if (!string.IsNullOrWhiteSpace(capacityTiersJson))
            CapacityTiersJson = capacityTiersJson;

        LastUpdatedBySuperadminId = superadminId;
        LastUpdatedSimDate = simDate;
        UpdatedAt = DateTime.UtcNow;
    }
}
