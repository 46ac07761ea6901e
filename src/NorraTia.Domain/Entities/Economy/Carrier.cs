using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// A carrier that starts out NPC-controlled. A player can claim one.
/// </summary>
public class Carrier : BaseEntity, IModelerOverrideEntity
{
    public string Name { get; private set; } = string.Empty;
    public string? ReportingMark { get; private set; }
    public string? IataCode { get; private set; }
    public string? ImoCode { get; private set; }
    public string ModesOperatedJson { get; private set; } = string.Empty;       // e.g. ["Rail"]
    public int? FoundedYear { get; private set; }
    public int? DissolvedYear { get; private set; }
    /// <summary>
    /// Because this is a plain id, nothing enforces that the referenced corporation exists.
    /// </summary>
    public Guid? ParentCorporationId { get; private set; }                      // not an EF nav property
    public Guid? PlayerLayoutId { get; private set; }                           // null when controlled by NPC
    public bool IsNpc { get; private set; }

    // IModelerOverrideEntity
    public Guid? OrganizationId { get; private set; }
    public bool IsSynthesized { get; private set; }
    public string? ProvenanceSource { get; private set; }
    public string? ProvenanceConfidence { get; private set; }
    public Guid? SourceCitationId { get; private set; }

    // Publish flag plus interchange access policy. Carriers start unpublished;
    // the policy defaults to `InterchangeAccessPolicy.Open` and can be changed
    // via `Publish` or `SetInterchangeAccessPolicy`.
    public bool IsPublished { get; private set; }
    public InterchangeAccessPolicy InterchangeAccessPolicy { get; private set; } = InterchangeAccessPolicy.Open;

    // EF Core
    private Carrier() { }

    /// <summary>
    /// Every carrier starts NPC-controlled and unpublished. Founded and dissolved years may be
    /// equal; only a dissolution before founding is refused.
    /// </summary>
    public static Carrier CreateNpc(
        string name,
        string? reportingMark,
        string? iataCode,
        string? imoCode,
        string modesOperatedJson,
        int? foundedYear,
        int? dissolvedYear,
        Guid? parentCorporationId,
        Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name required", nameof(name));
        // Only checked for blank; the JSON content is not parsed here.
        if (string.IsNullOrWhiteSpace(modesOperatedJson)) throw new ArgumentException("ModesOperatedJson required", nameof(modesOperatedJson));
        if (dissolvedYear.HasValue && foundedYear.HasValue && dissolvedYear.Value < foundedYear.Value)
            throw new ArgumentException("DissolvedYear cannot precede FoundedYear", nameof(dissolvedYear));
        if (organizationId.HasValue && organizationId.Value == Guid.Empty)
        {
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));
        }

        return new Carrier
        {
            Name = name,
            ReportingMark = reportingMark,
            IataCode = iataCode,
            ImoCode = imoCode,
            ModesOperatedJson = modesOperatedJson,
            FoundedYear = foundedYear,
            DissolvedYear = dissolvedYear,
            ParentCorporationId = parentCorporationId,
            IsNpc = true,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// PlayerLayoutId and IsNpc are always changed together so they never disagree. Claiming an
    /// already claimed carrier replaces the owner without a check, and Guid.Empty is accepted.
    /// </summary>
    public void ClaimByPlayer(Guid playerLayoutId)
    {
        PlayerLayoutId = playerLayoutId;
        IsNpc = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clearing the layout and restoring IsNpc together keeps the invariant that an NPC carrier has
    /// no PlayerLayoutId.
    /// </summary>
    public void ReleaseToNpc()
    {
        PlayerLayoutId = null;
        IsNpc = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetParentCorporation(Guid corporationId)
    {
        // Guid.Empty is refused; once set, this method cannot clear the parent back to null.
        if (corporationId == Guid.Empty)
        {
            throw new ArgumentException("CorporationId must be non-empty.", nameof(corporationId));
        }
        ParentCorporationId = corporationId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetProvenance(
        ProvenanceConfidence confidence,
        string? provenanceSource = null,
        Guid? sourceCitationId = null)
    {
        if (sourceCitationId.HasValue && sourceCitationId.Value == Guid.Empty)
        {
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.", nameof(sourceCitationId));
        }

        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        SourceCitationId = sourceCitationId;

        // Co-populate IsSynthesized so a row marked Synthesized via confidence alone
        // is also flagged as synthesized.
        if (confidence == NorraTia.Domain.Enums.ProvenanceConfidence.Synthesized)
        {
            // Same rule as AggregateFlow: the synthesized flag is only raised, never lowered, by a
            // later confidence.
            IsSynthesized = true;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks this carrier as published with the given interchange access policy.
    /// Idempotent: re-publishing refreshes <see cref="BaseEntity.UpdatedAt"/>.
    /// </summary>
    public void Publish(InterchangeAccessPolicy policy = InterchangeAccessPolicy.Open)
    {
        IsPublished = true;
        InterchangeAccessPolicy = policy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks this carrier as unpublished.
    /// </summary>
    public void Unpublish()
    {
        // The interchange policy is kept, so a later Publish with no argument resets it to Open.
        IsPublished = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Flips the interchange access policy without changing publish state.
    /// </summary>
    public void SetInterchangeAccessPolicy(InterchangeAccessPolicy policy)
    {
        InterchangeAccessPolicy = policy;
        UpdatedAt = DateTime.UtcNow;
    }
}
