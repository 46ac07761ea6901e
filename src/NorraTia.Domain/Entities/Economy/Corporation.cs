using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// A real or fictional railroad/company in the economy layer. This is deliberately NOT an
/// app.tenants row — it is the RAILROAD the game company (Organization) simulates or
/// interacts with, not the game player itself. ParentId is a self-reference modelling
/// parent/subsidiary relationships.
/// </summary>
public class Corporation : BaseEntity, IModelerOverrideEntity
{
    public string Name { get; private set; } = string.Empty;
    public Guid? ParentId { get; private set; }
    public int? FoundedYear { get; private set; }
    public int? DissolvedYear { get; private set; }
    public string? HeadquartersCountryCode { get; private set; }
    public string? ExternalSourceCode { get; private set; }
    public string? ExternalSourceId { get; private set; }
    public Guid? OrganizationId { get; private set; }

    /// <summary>Navigation to the self-reference (<see cref="ParentId"/>). Nullable —
    /// most corporations have no parent record in the imported data.</summary>
    public virtual Corporation? Parent { get; private set; }

    /// <summary>True when this corporation (and its fields) was generated rather than imported.</summary>
    public bool IsSynthesized { get; private set; }

    /// <summary>Provenance of authored/generated values; may be null for non-synthesized data.</summary>
    public string? ProvenanceSource { get; private set; }

    /// <summary>String form of <see cref="NorraTia.Domain.Enums.ProvenanceConfidence"/> — string-only
    /// storage (same as ProvenanceSource itself). <see cref="SetProvenance"/> keeps the
    /// provenance fields coherent.</summary>
    public string? ProvenanceConfidence { get; private set; }

    /// <summary>OPTIONAL typed link to a real, sourced <see cref="SourceCitation"/> row holding the
    /// verbatim quoted excerpt and exact source location. Optional, not required.</summary>
    public Guid? SourceCitationId { get; private set; }

    private Corporation() { }

    /// <summary>
    /// Sets the provenance fields as a single coherent operation. <paramref name="sourceCitationId"/>,
    /// when supplied, is an actual FK to a real, sourced <see cref="SourceCitation"/> row —
    /// an optional typed link; synthesized corporations legitimately have no source to cite.
    /// </summary>
    public void SetProvenance(ProvenanceConfidence confidence, string? provenanceSource = null,
        Guid? sourceCitationId = null)
    {
        // Null means no citation; an explicit Guid.Empty is rejected so an unset id cannot pose as
        // a real link.
        if (sourceCitationId != null && sourceCitationId == Guid.Empty)
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.", nameof(sourceCitationId));

        // Unlike the other entities' SetProvenance, this one does not touch UpdatedAt.
        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        SourceCitationId = sourceCitationId;
        // The flag only moves to true; calling again with another confidence leaves a corporation
        // marked synthesized.
        if (confidence == Enums.ProvenanceConfidence.Synthesized) IsSynthesized = true;
    }

    public static Corporation Create(string name, Guid? parentId, int? foundedYear, int? dissolvedYear,
        string? headquartersCountryCode = null, string? externalSourceCode = null, string? externalSourceId = null,
        Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name required", nameof(name));
        // The check only runs when both years are known; either may be null on its own, and equal
        // years are accepted.
        if (dissolvedYear != null && foundedYear != null && dissolvedYear < foundedYear)
            throw new ArgumentException("DissolvedYear cannot precede FoundedYear", nameof(dissolvedYear));

        // ParentId is stored without checking that it differs from this corporation's own id.
        return new Corporation
        {
            Name = name,
            ParentId = parentId,
            FoundedYear = foundedYear,
            DissolvedYear = dissolvedYear,
            HeadquartersCountryCode = headquartersCountryCode,
            ExternalSourceCode = externalSourceCode,
            ExternalSourceId = externalSourceId,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }
}
