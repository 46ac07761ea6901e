using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// A carrier's published/interchange rate for a commodity class, mode, distance band, and era.
/// Distance is bucketed into named bands (text labels) rather than a continuous km range because
/// real tariffs and PUC interchange rates are published per-band, and an end-to-end distance is
/// rarely known exactly until a RouteGraph is computed. Era works exactly like
/// EconomyEdge's era columns.
///
/// Every economic fact this entity holds traces back to either real imported data or a
/// synthesized default, and the distinction is never hidden — IsSynthesized + a
/// ProvenanceSource string + an explicit ProvenanceConfidence + an OPTIONAL reference to a real
/// SourceCitation row holding the actual quoted source excerpt and exact location.
/// SourceCitationId is a typed FK rather than a polymorphic string reference.
/// </summary>
public class CarrierRateCard : BaseEntity, IModelerOverrideEntity
{
    /// <summary>Null = a generic reference rate not tied to one carrier.</summary>
    public Guid? CarrierId { get; private set; }
    /// <summary>
    /// Holds the CargoClass code as text; Create only checks it is not blank.
    /// </summary>
    public string CommodityCode { get; private set; } = string.Empty; // CargoClass
    public string Mode { get; private set; } = string.Empty; // EconomyMode
    public string DistanceBandKm { get; private set; } = string.Empty;
    public string Era { get; private set; } = string.Empty;
    public decimal? RatePerTonKm { get; private set; }
    public decimal? RatePerTeu { get; private set; }
    public decimal? RatePerLoadedCar { get; private set; }
    public decimal? RatePerPassengerKm { get; private set; }
    public int EffectiveFromYear { get; private set; }
    public int? EffectiveToYear { get; private set; }
    public Guid? OrganizationId { get; private set; }
    public bool IsSynthesized { get; private set; }
    /// <summary>Human-readable summary of where this rate came from (tariff row, PUC/ICC rate
    /// table page) and what form it took. See <see cref="SourceCitation"/> for the exact quoted
    /// excerpt and precise location of this same source.</summary>
    public string? ProvenanceSource { get; private set; }
    public string? ProvenanceConfidence { get; private set; }
    /// <summary>OPTIONAL typed link to the real, sourced <see cref="SourceCitation"/> row backing
    /// this rate's figures. Optional, not required: synthesized rates legitimately have no
    /// source to cite. Populated via <see cref="SetProvenance"/>.</summary>
    public Guid? SourceCitationId { get; private set; }

    public virtual Carrier? Carrier { get; private set; }

    private CarrierRateCard() { }

    public static CarrierRateCard Create(Guid? carrierId, string commodityCode, EconomyMode mode,
        string distanceBandKm, string era, decimal? ratePerTonKm, decimal? ratePerTeu,
        decimal? ratePerLoadedCar, decimal? ratePerPassengerKm, int effectiveFromYear, int? effectiveToYear)
    {
        if (string.IsNullOrWhiteSpace(commodityCode)) throw new ArgumentException("CommodityCode required", nameof(commodityCode));
        if (string.IsNullOrWhiteSpace(distanceBandKm)) throw new ArgumentException("DistanceBandKm required", nameof(distanceBandKm));
        if (string.IsNullOrWhiteSpace(era)) throw new ArgumentException("Era required", nameof(era));
        // A card must carry at least one of the four rates; the rest may stay null because a
        // tariff can price by ton-km, TEU, loaded car or passenger-km.
        if (ratePerTonKm == null && ratePerTeu == null && ratePerLoadedCar == null && ratePerPassengerKm == null)
            throw new ArgumentException("At least one rate must be provided");

        // A null end year leaves the rate open-ended; an equal start and end year is accepted as a
        // single-year rate.
        if (effectiveToYear != null && effectiveToYear < effectiveFromYear)
            throw new ArgumentException("EffectiveToYear cannot precede EffectiveFromYear", nameof(effectiveToYear));

        // Provenance fields start null here and IsSynthesized starts false; SetProvenance fills
        // them afterwards.
        return new CarrierRateCard
        {
            CarrierId = carrierId,
            CommodityCode = commodityCode,
            Mode = mode.ToString(),
            DistanceBandKm = distanceBandKm,
            Era = era,
            RatePerTonKm = ratePerTonKm,
            RatePerTeu = ratePerTeu,
            RatePerLoadedCar = ratePerLoadedCar,
            RatePerPassengerKm = ratePerPassengerKm,
            EffectiveFromYear = effectiveFromYear,
            EffectiveToYear = effectiveToYear,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sets the provenance fields. <paramref name="sourceCitationId"/>, when supplied, is an
    /// actual FK to a real, sourced <see cref="SourceCitation"/> row — an optional link;
    /// synthesized rates legitimately have no source to cite.
    /// </summary>
    public void SetProvenance(ProvenanceConfidence confidence, string? provenanceSource = null,
        Guid? sourceCitationId = null)
    {
        // Null means no citation, but an explicit Guid.Empty is rejected so it cannot pass as a
        // real foreign key.
        if (sourceCitationId != null && sourceCitationId == Guid.Empty)
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.", nameof(sourceCitationId));

        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        SourceCitationId = sourceCitationId;
        // This only ever sets IsSynthesized to true; a later call with a non-synthesized
        // confidence leaves the flag set.
        if (confidence == Enums.ProvenanceConfidence.Synthesized) IsSynthesized = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
