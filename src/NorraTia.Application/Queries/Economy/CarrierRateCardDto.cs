/*
 * Holds one carrier rate card row for UI consumption: a commodity, mode, distance band and era,
 * nullable rates per ton-km, TEU, loaded car or passenger-km, and a starting year with an optional
 * end year.
 */
namespace NorraTia.Application.Queries.Economy;

public record CarrierRateCardDto
{
    public Guid Id { get; init; }
    public Guid? OrganizationId { get; init; }
    public Guid? CarrierId { get; init; }
    public string CommodityCode { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public string DistanceBandKm { get; init; } = string.Empty;
    public string Era { get; init; } = string.Empty;
    public decimal? RatePerTonKm { get; init; }
    public decimal? RatePerTeu { get; init; }
    public decimal? RatePerLoadedCar { get; init; }
    public decimal? RatePerPassengerKm { get; init; }
    public int EffectiveFromYear { get; init; }
    public int? EffectiveToYear { get; init; }
    public bool IsSynthesized { get; init; }
    public string? ProvenanceSource { get; init; }
    public string? ProvenanceConfidence { get; init; }
    public Guid? SourceCitationId { get; init; }
    /// <summary>
    /// True only when CarrierId is null, so the card names no specific carrier.
    /// </summary>
    public bool IsMarketDefault => CarrierId is null;
}
