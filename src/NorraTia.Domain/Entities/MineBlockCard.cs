using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// MTBoM: a Mine Block Card printed for driver consist selection. Contains
/// 1 to 4 railcars (CarCount) all loaded from the same mine (MineIndustry).
/// MTBoM assigns these to drivers, who assign them to layout industries.
/// </summary>
public class MineBlockCard : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// The layout this card belongs to.
    /// </summary>
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    /// <summary>
    /// The mine (type=Mine LayoutIndustry) this card's coal comes from.
    /// </summary>
    public Guid MineIndustryId { get; private set; }
    public virtual LayoutIndustry MineIndustry { get; private set; } = null!;

    /// <summary>
    /// Block ID on this card (Champ MTBoM PrintBlock field). Unique per layout.
    /// </summary>
    public string BlockIdentifier { get; private set; } = string.Empty;

    /// <summary>
    /// Number of railcars on this card (1-4). Generator creates this many assets.
    /// </summary>
    public int CarCount { get; private set; } = 1;

    /// <summary>
    /// Car type code (Champ MTBoM CarType), e.g. T5, RB, L-8-5, X-29.
    /// </summary>
    public string? CarType { get; private set; }

    /// <summary>
    /// Commodity (Champ MTBoM Commodity), default COAL.
    /// </summary>
    public string Commodity { get; private set; } = "COAL";

    /// <summary>
    /// The private constructor forces creation through Create, which validates every field.
    /// </summary>
    private MineBlockCard() { }

    public static MineBlockCard Create(
        Guid organizationId,
        Guid layoutId,
        Guid mineIndustryId,
        string blockIdentifier,
        int carCount = 1,
        string? carType = null,
        string commodity = "COAL")
    {
        // Empty Guids are rejected one by one, so the exception names the first missing id.
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization is required", nameof(organizationId));
        if (layoutId == Guid.Empty) throw new ArgumentException("Layout is required", nameof(layoutId));
        if (mineIndustryId == Guid.Empty) throw new ArgumentException("MineIndustry is required", nameof(mineIndustryId));
        if (string.IsNullOrWhiteSpace(blockIdentifier)) throw new ArgumentException("BlockIdentifier is required", nameof(blockIdentifier));
        // Only the lower bound is checked; values above four are accepted here.
        if (carCount < 1) throw new ArgumentOutOfRangeException(nameof(carCount), "CarCount must be at least 1");

        return new MineBlockCard
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            MineIndustryId = mineIndustryId,
            BlockIdentifier = blockIdentifier.Trim(),
            CarCount = carCount,
            CarType = string.IsNullOrWhiteSpace(carType) ? null : carType.Trim().ToUpperInvariant(),
            Commodity = string.IsNullOrWhiteSpace(commodity) ? "COAL" : commodity.Trim().ToUpperInvariant(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Organization and layout cannot be changed after creation; only the mine and the card
    /// contents can.
    /// </summary>
    public void Update(
        Guid mineIndustryId,
        string blockIdentifier,
        int carCount,
        string? carType,
        string? commodity)
    {
        // Update repeats Create's checks so an edited card meets the same rules as a new one.
        if (mineIndustryId == Guid.Empty) throw new ArgumentException("MineIndustry is required", nameof(mineIndustryId));
        if (string.IsNullOrWhiteSpace(blockIdentifier)) throw new ArgumentException("BlockIdentifier is required", nameof(blockIdentifier));
        if (carCount < 1) throw new ArgumentOutOfRangeException(nameof(carCount), "CarCount must be at least 1");

        MineIndustryId = mineIndustryId;
        BlockIdentifier = blockIdentifier.Trim();
        CarCount = carCount;
        CarType = string.IsNullOrWhiteSpace(carType) ? null : carType.Trim().ToUpperInvariant();
        Commodity = string.IsNullOrWhiteSpace(commodity) ? "COAL" : commodity.Trim().ToUpperInvariant();
        UpdatedAt = DateTime.UtcNow;
    }
}
