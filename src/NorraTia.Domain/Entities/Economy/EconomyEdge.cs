using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// A directed transport link between two EconomyNodes, per mode, valid for an era window.
/// Edges are directed: a lane from A to B is one row; the reverse lane, if it exists, is a
/// separate row (some real rail lanes are one-way).
/// </summary>
public class EconomyEdge : BaseEntity, IModelerOverrideEntity
{
    public Guid? OrganizationId { get; private set; }
    public Guid FromNodeId { get; private set; }
    public Guid ToNodeId { get; private set; }
    public string Mode { get; private set; } = string.Empty; // EconomyMode
    public decimal DistanceKm { get; private set; }
    public decimal TypicalTransitHours { get; private set; }
    /// <summary>
    /// Null means capacity is unknown; Create does not reject negative values here.
    /// </summary>
    public int? CapacityPerDay { get; private set; }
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
    /// synthesized edges are legitimately citation-less.</summary>
    public Guid? SourceCitationId { get; private set; }

    public virtual EconomyNode FromNode { get; private set; } = null!;
    public virtual EconomyNode ToNode { get; private set; } = null!;

    private EconomyEdge() { }

    public static EconomyEdge Create(Guid fromNodeId, Guid toNodeId, EconomyMode mode, decimal distanceKm,
        decimal typicalTransitHours, int? capacityPerDay, string validFromEra, string? validToEra,
        bool isSynthesized = false, Guid? organizationId = null)
    {
        // Direction matters, so A to B and B to A are two valid separate edges; only a node linked
        // to itself is rejected.
        if (fromNodeId == toNodeId) throw new ArgumentException("Edge cannot self-loop", nameof(toNodeId));
        // Zero distance and zero transit hours are allowed; only negatives are rejected.
        if (distanceKm < 0) throw new ArgumentException("DistanceKm must be non-negative", nameof(distanceKm));
        if (typicalTransitHours < 0) throw new ArgumentException("TransitHours must be non-negative", nameof(typicalTransitHours));
        if (string.IsNullOrWhiteSpace(validFromEra)) throw new ArgumentException("ValidFromEra required", nameof(validFromEra));
        // Null means a shared edge; an explicit Guid.Empty is rejected so it cannot pose as a
        // tenant id.
        if (organizationId is Guid org && org == Guid.Empty) throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));

        // IsSynthesized can be set at creation as well as by SetProvenance, which can only turn it
        // on.
        return new EconomyEdge
        {
            OrganizationId = organizationId,
            FromNodeId = fromNodeId,
            ToNodeId = toNodeId,
            Mode = mode.ToString(),
            DistanceKm = distanceKm,
            TypicalTransitHours = typicalTransitHours,
            CapacityPerDay = capacityPerDay,
            ValidFromEra = validFromEra,
            ValidToEra = validToEra,
            IsSynthesized = isSynthesized,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sets the provenance fields as a single coherent operation. <paramref name="sourceCitationId"/>,
    /// when supplied, is an actual FK to a real, sourced <see cref="SourceCitation"/> row —
    /// an optional typed link; synthesized edges legitimately have no source to cite.
    /// </summary>
    public void SetProvenance(ProvenanceConfidence confidence, string? provenanceSource = null,
        Guid? sourceCitationId = null)
    {
        // Null means no citation; Guid.Empty is rejected so it cannot pose as a real foreign key.
        if (sourceCitationId != null && sourceCitationId == Guid.Empty)
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.", nameof(sourceCitationId));

        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        SourceCitationId = sourceCitationId;
        // The flag only ever moves to true, so an edge created as synthesized stays synthesized
        // after a later call.
        if (confidence == Enums.ProvenanceConfidence.Synthesized) IsSynthesized = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
