namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// A stop in an economy graph (REFACTORING_SPEC §6.4). OrganizationId NULL =
/// canonical reference data; non-NULL = an org's private scenario. Locations
/// only — carrier infrastructure (rail line/road) stays on the carrier entity.
/// </summary>
public class EconomyNode : BaseEntity, IModelerOverrideEntity
{
    /// <summary>
    /// Null marks canonical reference data shared by every organization; Create rejects Guid.Empty,
    /// so a stored value is either null or a real org id.
    /// </summary>
    public Guid? OrganizationId { get; private set; }
    /// <summary>
    /// Enums are stored by member name via ToString, so renaming an EconomyMode or EconomyNodeType
    /// member orphans existing rows.
    /// </summary>
    public string Mode { get; private set; } = string.Empty;       // EconomyMode
    public string NodeType { get; private set; } = string.Empty;   // EconomyNodeType
    public string Name { get; private set; } = string.Empty;
    public decimal Latitude { get; private set; }
    public decimal Longitude { get; private set; }
    public string CountryCode { get; private set; } = string.Empty;
    public string? RegionCode { get; private set; }
    public string ValidFromEra { get; private set; } = string.Empty;  // RailroadEra name
    public string? ValidToEra { get; private set; }
    public Guid? OperatingCarrierId { get; private set; }
    public string? ExternalSourceCode { get; private set; }
    public string? ExternalSourceId { get; private set; }
    public bool IsSynthesized { get; private set; }

    // Provenance: how trustworthy this node is + where it came from.
    public string? ProvenanceSource { get; private set; }
    public string? ProvenanceConfidence { get; private set; }   // ProvenanceConfidence name
    public Guid? SourceCitationId { get; private set; }

    /// <summary>
    /// The node's identity across the layers (not stored): seaports and airports carry their
    /// source prefix ("WPI:…", "OURAIRPORTS:…"), other nodes the bare ExternalSourceId; a node
    /// no source names is known by its own Id, so it matches no other node.
    /// </summary>
    public string Code => string.IsNullOrEmpty(ExternalSourceId) ? Id.ToString()
        : NodeType is nameof(EconomyNodeType.Seaport) or nameof(EconomyNodeType.Airport)
            ? $"{ExternalSourceCode}:{ExternalSourceId}"
            : ExternalSourceId;

    private EconomyNode() { } // EF Core

    public static EconomyNode Create(EconomyMode mode, EconomyNodeType nodeType, string name,
        decimal latitude, decimal longitude, string countryCode, string? regionCode,
        string validFromEra, string? validToEra, Guid? operatingCarrierId = null,
        string? externalSourceCode = null, string? externalSourceId = null, bool isSynthesized = false,
        Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name required", nameof(name));
        // Range checks are inclusive, so the poles and the antimeridian (±90, ±180) are accepted.
        if (latitude is < -90 or > 90) throw new ArgumentException("Latitude out of range", nameof(latitude));
        if (longitude is < -180 or > 180) throw new ArgumentException("Longitude out of range", nameof(longitude));
        if (string.IsNullOrWhiteSpace(countryCode)) throw new ArgumentException("CountryCode required", nameof(countryCode));
        // Only ValidFromEra is required; a null ValidToEra leaves the node open-ended, and the two
        // eras are not checked against each other.
        if (string.IsNullOrWhiteSpace(validFromEra)) throw new ArgumentException("ValidFromEra required", nameof(validFromEra));

        // Spec §6.8 allows OrganizationId = NULL (canonical) or non-empty (org private). Reject the
        // illegal-but-representable Guid.Empty so it never silently becomes an invisible org scope.
        if (organizationId is Guid orgIdGuard && orgIdGuard == Guid.Empty)
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));

        return new EconomyNode
        {
            OrganizationId = organizationId,
            Mode = mode.ToString(),
            NodeType = nodeType.ToString(),
            Name = name,
            Latitude = latitude,
            Longitude = longitude,
            CountryCode = countryCode,
            RegionCode = regionCode,
            ValidFromEra = validFromEra,
            ValidToEra = validToEra,
            OperatingCarrierId = operatingCarrierId,
            ExternalSourceCode = externalSourceCode,
            ExternalSourceId = externalSourceId,
            IsSynthesized = isSynthesized,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Stamp this node's provenance. An explicit Synthesized confidence
    /// mirrors onto the legacy <see cref="IsSynthesized"/> flag — the flag is
    /// sticky (never cleared) so existing synthesized nodes keep it.
    /// </summary>
    public void SetProvenance(ProvenanceConfidence confidence, string? provenanceSource = null, Guid? sourceCitationId = null)
    {
        // An empty citation id is rejected before any field changes, so a failed call leaves the
        // previous provenance intact.
        if (sourceCitationId is Guid citeGuard && citeGuard == Guid.Empty)
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.", nameof(sourceCitationId));

        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        SourceCitationId = sourceCitationId;
        // IsSynthesized is only ever set here, never cleared; restamping with a higher confidence
        // still leaves the flag true.
        if (confidence == NorraTia.Domain.Enums.ProvenanceConfidence.Synthesized)
            IsSynthesized = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
