/*
 * Records how many units of one asset type a carrier has as of a simulated date, with the type
 * stored as its enum name. Create rejects a negative count and stamps CreatedAt; the class has no
 * method that changes a row after creation.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// Effective equipment count of one asset type for a carrier at a specific sim date.
/// </summary>
public class CarrierAssetPool : BaseEntity, IModelerOverrideEntity
{
    public Guid CarrierId { get; private set; }
    public string AssetType { get; private set; } = string.Empty;       // CarrierAssetType name
    public int AssetCount { get; private set; }
    public DateTime EffectiveSimDate { get; private set; }

    // IModelerOverrideEntity
    public Guid? OrganizationId { get; private set; }

    /// <summary>
    /// Entity Framework fills this from CarrierId; it stays null until loaded despite the null!
    /// initialiser.
    /// </summary>
    public virtual Carrier Carrier { get; private set; } = null!;

    // EF Core
    private CarrierAssetPool() { }

    public static CarrierAssetPool Create(Guid carrierId, CarrierAssetType assetType, int assetCount, DateTime effectiveSimDate)
    {
        if (assetCount < 0) throw new ArgumentException("AssetCount must be non-negative", nameof(assetCount));

        return new CarrierAssetPool
        {
            CarrierId = carrierId,
            AssetType = assetType.ToString(),
            AssetCount = assetCount,
            EffectiveSimDate = effectiveSimDate,
            CreatedAt = DateTime.UtcNow,
        };
    }
}
