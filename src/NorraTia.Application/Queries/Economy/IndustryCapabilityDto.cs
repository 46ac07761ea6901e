/*
 * Immutable record carrying one capability row of an industry, as listed in
 * EconomyIndustryDto.Capabilities.
 */
namespace NorraTia.Application.Queries.Economy;

public record IndustryCapabilityDto
{
    public required Guid Id { get; init; }

    /// <summary>
    /// Unlike Id, this is not required, so it stays Guid.Empty when an initializer leaves it out.
    /// </summary>
    public Guid EconomyIndustryId { get; init; }

    public string CommodityCode { get; init; } = string.Empty;

    public string Direction { get; init; } = string.Empty;

    public decimal MonthlyVolume { get; init; }

    public string VolumeUnit { get; init; } = string.Empty;

    public string LoadType { get; init; } = string.Empty;

    public Guid? SeasonalProfileId { get; init; }
}
