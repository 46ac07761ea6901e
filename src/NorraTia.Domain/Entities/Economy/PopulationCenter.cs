/*
 * Describes a population center used as a demand anchor: its location, a JSON lookup of population
 * per era, and optional links to its nearest station and airport nodes. Create checks the text
 * fields and coordinates and returns a center with no provenance set. SetProvenance later stamps
 * the trust level, source and citation. IsSynthesized starts false, and SetProvenance is the only
 * method here that sets it.
 */
namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// A demand anchor with an era-to-population JSON lookup (REFACTORING_SPEC
/// §6.8). OrganizationId NULL = canonical reference data.
/// </summary>
public class PopulationCenter : BaseEntity, IModelerOverrideEntity
{
    public string Name { get; private set; } = string.Empty;
    public string CountryCode { get; private set; } = string.Empty;
    public string? RegionCode { get; private set; }
    public decimal Latitude { get; private set; }
    public decimal Longitude { get; private set; }
    /// <summary>
    /// Kept as raw JSON text; Create checks only that it is not blank, not that it parses.
    /// </summary>
    public string PopulationByEraJson { get; private set; } = string.Empty;
    public Guid? NearestStationNodeId { get; private set; }
    public Guid? NearestAirportNodeId { get; private set; }
    public Guid? OrganizationId { get; private set; }
    public bool IsSynthesized { get; private set; }

    // Provenance: how trustworthy this center is + where it came from.
    public string? ProvenanceSource { get; private set; }
    /// <summary>
    /// Holds the ProvenanceConfidence member name, not its integer value, and stays null until
    /// SetProvenance runs.
    /// </summary>
    public string? ProvenanceConfidence { get; private set; }   // ProvenanceConfidence name
    public Guid? SourceCitationId { get; private set; }

    private PopulationCenter() { } // EF Core

    /// <summary>
    /// Stamp this center's provenance. An explicit Synthesized confidence
    /// mirrors onto the legacy <see cref="IsSynthesized"/> flag — the flag is
    /// sticky (never cleared) so existing synthesized rows keep it.
    /// </summary>
    public void SetProvenance(ProvenanceConfidence confidence, string? provenanceSource = null, Guid? sourceCitationId = null)
    {
        // A null citation is allowed, but Guid.Empty is rejected before any field changes, so a
        // failed call leaves the earlier provenance in place.
        if (sourceCitationId is Guid citeGuard && citeGuard == Guid.Empty)
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.", nameof(sourceCitationId));

        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        // Each call replaces source and citation outright, so leaving them out clears values
        // stored by an earlier call.
        SourceCitationId = sourceCitationId;
        // The flag is only ever set to true here: a later call with a non-Synthesized confidence
        // changes ProvenanceConfidence but leaves IsSynthesized true.
        if (confidence == NorraTia.Domain.Enums.ProvenanceConfidence.Synthesized)
            IsSynthesized = true;
    }

    public static PopulationCenter Create(string name, string countryCode, string? regionCode,
        decimal latitude, decimal longitude, string populationByEraJson,
        Guid? nearestStationNodeId, Guid? nearestAirportNodeId, Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name required", nameof(name));
        if (string.IsNullOrWhiteSpace(countryCode)) throw new ArgumentException("CountryCode required", nameof(countryCode));
        if (string.IsNullOrWhiteSpace(populationByEraJson)) throw new ArgumentException("PopulationByEraJson required", nameof(populationByEraJson));
        // Bounds are inclusive, so latitude 90 and longitude -180 pass while latitude 90.5 fails.
        if (latitude is < -90 or > 90) throw new ArgumentException("Latitude out of range", nameof(latitude));
        if (longitude is < -180 or > 180) throw new ArgumentException("Longitude out of range", nameof(longitude));

        return new PopulationCenter
        {
            Name = name,
            CountryCode = countryCode,
            RegionCode = regionCode,
            Latitude = latitude,
            Longitude = longitude,
            PopulationByEraJson = populationByEraJson,
            NearestStationNodeId = nearestStationNodeId,
            NearestAirportNodeId = nearestAirportNodeId,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }
}
