/*
 * Holds one month's running freight totals for an origin region, destination region, commodity and
 * mode: shipment count, tonnage and revenue in micro-cents. Create validates the identifying
 * codes, the month and the non-negative totals, and stamps CreatedAt. Accumulate then adds further
 * counts and tonnage onto the same row. SetProvenance records how trustworthy the figures are and
 * can raise IsSynthesized, and both mutators refresh UpdatedAt.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// Monthly aggregated freight flow between two corridor regions for one commodity/mode.
/// </summary>
public class AggregateFlow : BaseEntity, IModelerOverrideEntity
{
    public string OriginRegionCode { get; private set; } = string.Empty;
    public string DestinationRegionCode { get; private set; } = string.Empty;
    public string CommodityCode { get; private set; } = string.Empty;
    public string Mode { get; private set; } = string.Empty;                        // EconomyMode name
    public int Year { get; private set; }
    public int Month { get; private set; }                                          // 1-12
    public int ShipmentCount { get; private set; }
    public decimal TotalTonnage { get; private set; }
    /// <summary>
    /// Revenue is a whole number of micro-cents, so sums stay exact; unlike count and tonnage it is
    /// never checked for sign, here or in Accumulate.
    /// </summary>
    public long TotalRevenueMicroCents { get; private set; }

    // IModelerOverrideEntity
    public Guid? OrganizationId { get; private set; }
    /// <summary>
    /// Only SetProvenance writes this, and only to true; a later call with another confidence
    /// leaves an earlier true in place.
    /// </summary>
    public bool IsSynthesized { get; private set; }
    public string? ProvenanceSource { get; private set; }
    public string? ProvenanceConfidence { get; private set; }
    public Guid? SourceCitationId { get; private set; }

    // EF Core
    private AggregateFlow() { }

    /// <summary>
    /// Mode is stored as the enum member's name string, so renaming an EconomyMode member changes
    /// what new rows hold. Year and revenue are accepted exactly as given.
    /// </summary>
    public static AggregateFlow Create(
        string originRegionCode,
        string destinationRegionCode,
        string commodityCode,
        EconomyMode mode,
        int year,
        int month,
        int shipmentCount,
        decimal totalTonnage,
        long totalRevenueMicroCents)
    {
        if (string.IsNullOrWhiteSpace(originRegionCode)) throw new ArgumentException("OriginRegionCode required", nameof(originRegionCode));
        if (string.IsNullOrWhiteSpace(destinationRegionCode)) throw new ArgumentException("DestinationRegionCode required", nameof(destinationRegionCode));
        if (string.IsNullOrWhiteSpace(commodityCode)) throw new ArgumentException("CommodityCode required", nameof(commodityCode));
        if (month < 1 || month > 12) throw new ArgumentException("Month must be 1-12", nameof(month));
        if (shipmentCount < 0) throw new ArgumentException("ShipmentCount must be non-negative", nameof(shipmentCount));
        if (totalTonnage < 0) throw new ArgumentException("TotalTonnage must be non-negative", nameof(totalTonnage));

        return new AggregateFlow
        {
            OriginRegionCode = originRegionCode,
            DestinationRegionCode = destinationRegionCode,
            CommodityCode = commodityCode,
            Mode = mode.ToString(),
            Year = year,
            Month = month,
            ShipmentCount = shipmentCount,
            TotalTonnage = totalTonnage,
            TotalRevenueMicroCents = totalRevenueMicroCents,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Adds the deltas onto the existing totals: 10 shipments and 250.5 tonnes plus deltas of 2 and
    /// 40 give 12 and 290.5. Count and tonnage deltas must be zero or more, so those totals can
    /// only grow, while a negative revenue delta lowers revenue. Tonnage beyond decimal's range
    /// throws OverflowException.
    /// </summary>
    public void Accumulate(int shipmentCountDelta, decimal tonnageDelta, long revenueMicroCentsDelta)
    {
        if (shipmentCountDelta < 0) throw new ArgumentException("Delta must be non-negative", nameof(shipmentCountDelta));
        if (tonnageDelta < 0) throw new ArgumentException("Delta must be non-negative", nameof(tonnageDelta));

        ShipmentCount += shipmentCountDelta;
        TotalTonnage += tonnageDelta;
        TotalRevenueMicroCents += revenueMicroCentsDelta;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetProvenance(
        ProvenanceConfidence confidence,
        string? provenanceSource = null,
        Guid? sourceCitationId = null)
    {
        // A null citation clears the stored one, while Guid.Empty is rejected so an empty id is
        // never kept as a reference.
        if (sourceCitationId.HasValue && sourceCitationId.Value == Guid.Empty)
        {
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.", nameof(sourceCitationId));
        }

        // Confidence is kept as the enum name string; source and citation are replaced outright,
        // so omitting them (both default to null) clears earlier values.
        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        SourceCitationId = sourceCitationId;

        // Co-populate IsSynthesized so a row marked Synthesized via confidence alone
        // is also flagged as synthesized.
        if (confidence == NorraTia.Domain.Enums.ProvenanceConfidence.Synthesized)
        {
            IsSynthesized = true;
        }

        UpdatedAt = DateTime.UtcNow;
    }
}
