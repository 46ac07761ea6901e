/*
 * Describes a change of transport mode at one node, with transit time, optional daily capacity and
 * an era range, plus optional provenance. Create rejects a same-mode transfer, negative hours, a
 * blank starting era and an empty GUID given as organization, and it stores both modes as enum
 * names. SetProvenance can be called afterwards to record where the data came from.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// Intermodal transfer arc. Links an EconomyNode (e.g., Memphis intermodal) from one
/// EconomyMode to a target EconomyMode (e.g., Truck) with transit hours and capacity.
/// </summary>
public class TransferArc : BaseEntity, IModelerOverrideEntity
{
    // ─── Modeler customization ───
    public Guid? OrganizationId { get; private set; }
    public Guid NodeId { get; private set; }
    public string FromMode { get; private set; } = string.Empty;
    public string ToMode { get; private set; } = string.Empty;
    public decimal TransitHours { get; private set; }
    public int? CapacityPerDay { get; private set; }
    public string ValidFromEra { get; private set; } = string.Empty;
    public string? ValidToEra { get; private set; }

    public virtual EconomyNode Node { get; private set; } = null!;

    /// <summary>Provenance.</summary>
    public bool IsSynthesized { get; private set; }
    public string? ProvenanceSource { get; private set; }
    public string? ProvenanceConfidence { get; private set; }
    public Guid? SourceCitationId { get; private set; }

    public void SetProvenance(Enums.ProvenanceConfidence confidence, string? provenanceSource = null,
        Guid? sourceCitationId = null)
    {
        // An empty GUID as citation is rejected, but null is accepted and, like a null source,
        // replaces whatever was recorded before.
        if (sourceCitationId.HasValue && sourceCitationId.Value == Guid.Empty)
            throw new ArgumentException("SourceCitationId, when supplied, must be non-empty.",
                                        nameof(sourceCitationId));
        ProvenanceConfidence = confidence.ToString();
        ProvenanceSource = provenanceSource;
        SourceCitationId = sourceCitationId;
        // The enum is qualified with Enums because in this expression the bare name would bind to
        // the string property of the same name. IsSynthesized is only ever set to true, so a later
        // call with another confidence leaves an earlier true in place.
        if (confidence == Enums.ProvenanceConfidence.Synthesized)
            IsSynthesized = true;
    }

    private TransferArc() { }

    public static TransferArc Create(
        Guid nodeId,
        EconomyMode fromMode,
        EconomyMode toMode,
        decimal transitHours,
        int? capacityPerDay,
        string validFromEra,
        string? validToEra,
        Guid? organizationId = null)
    {
        // Checks run in order and the first failure throws. A transit time of 0 passes,
        // validFromEra is stored untrimmed, and capacityPerDay and validToEra are stored without
        // checks.
        if (fromMode == toMode)
            throw new ArgumentException("From/To mode must differ", nameof(toMode));
        if (transitHours < 0)
            throw new ArgumentException("TransitHours must be non-negative", nameof(transitHours));
        if (string.IsNullOrWhiteSpace(validFromEra))
            throw new ArgumentException("ValidFromEra required", nameof(validFromEra));
        if (organizationId.HasValue && organizationId.Value == Guid.Empty)
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.",
                                         nameof(organizationId));

        return new TransferArc
        {
            OrganizationId = organizationId,
            NodeId = nodeId,
            FromMode = fromMode.ToString(),
            ToMode = toMode.ToString(),
            TransitHours = transitHours,
            CapacityPerDay = capacityPerDay,
            ValidFromEra = validFromEra,
            ValidToEra = validToEra,
            CreatedAt = DateTime.UtcNow
        };
    }
}
