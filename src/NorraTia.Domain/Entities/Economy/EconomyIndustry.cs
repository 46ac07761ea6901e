using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// A placed plant/mine/port/mill etc. — where things are produced and consumed. Latitude and
/// Longitude are WGS84 (never projected), mirroring EconomyNode so every imported lat/lon
/// field is geographic by default. NearestNodeId is maintained snap data, not a canonical
/// geometry column.
/// </summary>
public class EconomyIndustry : BaseEntity, IModelerOverrideEntity
{
    public string Name { get; private set; } = string.Empty;
    public string IndustryType { get; private set; } = string.Empty; // IndustryType enum as text
    public Guid? OwnerCorporationId { get; private set; }
    /// <summary>
    /// Null means no snap has been computed yet; Create does not check the id refers to an existing
    /// node.
    /// </summary>
    public Guid? NearestNodeId { get; private set; }
    public decimal Latitude { get; private set; }
    public decimal Longitude { get; private set; }
    public string CountryCode { get; private set; } = string.Empty;
    public string? RegionCode { get; private set; }
    public int? FoundedYear { get; private set; }
    public int? ClosedYear { get; private set; }
    public string ValidFromEra { get; private set; } = string.Empty;
    public string? ValidToEra { get; private set; }
    public bool IsSynthesized { get; private set; }
    public string? ProvenanceSource { get; private set; }
    /// <summary>String form of <see cref="NorraTia.Domain.Enums.ProvenanceConfidence"/> — string-only
    /// storage (same as ProvenanceSource itself). <see cref="SetProvenance"/> keeps the
    /// provenance fields coherent.</summary>
    public string? ProvenanceConfidence { get; private set; }
    /// <summary>OPTIONAL typed link to a real, sourced <see cref="SourceCitation"/> row holding
    /// the verbatim quoted excerpt and exact source location. Optional, not required:
    /// synthesized industries are legitimately citation-less.</summary>
    public Guid? SourceCitationId { get; private set; }
    public Guid? OrganizationId { get; private set; }

    /// <summary>Owning corporation, where the imported source data carried an owner reference;
    /// null otherwise.</summary>
    public virtual Corporation? OwnerCorporation { get; private set; }

    private EconomyIndustry() { }

    public static EconomyIndustry Create(string name, string industryType, Guid? ownerCorporationId,
        Guid? nearestNodeId, decimal latitude, decimal longitude, string countryCode, string? regionCode,
        int? foundedYear, int? closedYear, string validFromEra, string? validToEra,
        bool isSynthesized = false, Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name required", nameof(name));
        if (string.IsNullOrWhiteSpace(industryType)) throw new ArgumentException("IndustryType required", nameof(industryType));
        // Bounds are inclusive WGS84 degrees, so 90 and -180 are valid while 90.5 throws.
        if (latitude < -90 || latitude > 90) throw new ArgumentException("Latitude out of range", nameof(latitude));
        if (longitude < -180 || longitude > 180) throw new ArgumentException("Longitude out of range", nameof(longitude));
        if (string.IsNullOrWhiteSpace(countryCode)) throw new ArgumentException("CountryCode required", nameof(countryCode));
        if (string.IsNullOrWhiteSpace(validFromEra)) throw new ArgumentException("ValidFromEra required", nameof(validFromEra));
        // Checked only when both years are present; a closing in the founding year is accepted.
        if (closedYear != null && foundedYear != null && closedYear < foundedYear)
            throw new ArgumentException("ClosedYear cannot precede FoundedYear", nameof(closedYear));

        // OrganizationId is stored without an empty check, unlike EconomyEdge and
        // DataSourceRegistration.
        return new EconomyIndustry
        {
            Name = name,
            IndustryType = industryType,
            OwnerCorporationId = ownerCorporationId,
            NearestNodeId = nearestNodeId,
            Latitude = latitude,
            Longitude = longitude,
            CountryCode = countryCode,
            RegionCode = regionCode,
            FoundedYear = foundedYear,
            ClosedYear = closedYear,
            ValidFromEra = validFromEra,
            ValidToEra = validToEra,
            IsSynthesized = isSynthesized,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sets the provenance fields as a single coherent operation. <paramref name="sourceCitationId"/>,
    /// when supplied, is an actual FK to a real, sourced <see cref="SourceCitation"/> row —
    /// an optional typed link; synthesized industries legitimately have no source to cite.
    /// </summary>
    public void SetProvenance(ProvenanceConfidence confidence, string? provenanceSource = null,
        Guid? sourceCitationId = null)
    {
        // Null means no citation; Guid.Empty is rejected so an unset id cannot pose as a real
        // foreign key.
        if (sourceCitationId != null && sourceCitationId == Guid.Empty)
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.", nameof(sourceCitationId));

        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        SourceCitationId = sourceCitationId;
        // The flag only moves to true, so a later non-synthesized confidence does not clear it.
        if (confidence == Enums.ProvenanceConfidence.Synthesized) IsSynthesized = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
