/*
 * Holds a rulebook's identity (name, edition, citation, era, jurisdiction), its effective dates
 * and a publication status. Create validates and trims the text, checks the date order and starts
 * the rulebook as Draft. Publish and Supersede move it forward one step at a time, from Draft to
 * Published to Superseded. Each returns quietly when the rulebook is already at its target and
 * throws from any other status. The remaining methods record a content hash, a source document
 * link or a new end date, and each stamps UpdatedAt.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Platform-level rulebook (BNSF 2024, AC&amp;F 1964, etc.).
/// </summary>
public class SystemRulebook : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string Edition { get; private set; } = string.Empty;
    public string Citation { get; private set; } = string.Empty;
    public RailroadEra Era { get; private set; }
    public string Jurisdiction { get; private set; } = string.Empty;
    public string? Publisher { get; private set; }
    public string? License { get; private set; }
    /// <summary>
    /// A start date is always required. The end date is optional and, when set, is never earlier
    /// than the start.
    /// </summary>
    public DateOnly EffectiveFrom { get; private set; }
    public DateOnly? EffectiveTo { get; private set; }
    /// <summary>
    /// Create always sets Draft. Only Publish and Supersede change it afterwards.
    /// </summary>
    public SystemRulebookStatus Status { get; private set; }
    public Guid? PrimarySourceDocumentId { get; private set; }
    /// <summary>
    /// Stored trimmed as given by RecordContentHash and not computed here. Blank input throws.
    /// </summary>
    public string? ContentHash { get; private set; }
    /// <summary>
    /// Defaults to SpeedBased in Create. No method here changes it afterwards.
    /// </summary>
    public AspectParadigm AspectParadigm { get; private set; }

    public virtual RuleSourceDocument? PrimarySourceDocument { get; private set; }

    private SystemRulebook() { }

    public static SystemRulebook Create(
        Guid organizationId,
        string name,
        string edition,
        string citation,
        RailroadEra era,
        string jurisdiction,
        DateOnly effectiveFrom,
        DateOnly? effectiveTo = null,
        string? publisher = null,
        string? license = null,
        AspectParadigm aspectParadigm = AspectParadigm.SpeedBased)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(edition)) throw new ArgumentException("Edition is required", nameof(edition));
        if (string.IsNullOrWhiteSpace(citation)) throw new ArgumentException("Citation is required", nameof(citation));
        if (string.IsNullOrWhiteSpace(jurisdiction)) throw new ArgumentException("Jurisdiction is required", nameof(jurisdiction));
        // An end date equal to the start date passes.
        if (effectiveTo.HasValue && effectiveTo.Value < effectiveFrom)
            throw new ArgumentException("EffectiveTo must be on or after EffectiveFrom", nameof(effectiveTo));

        return new SystemRulebook
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Edition = edition.Trim(),
            Citation = citation.Trim(),
            Era = era,
            Jurisdiction = jurisdiction.Trim(),
            Publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(),
            License = string.IsNullOrWhiteSpace(license) ? null : license.Trim(),
            EffectiveFrom = effectiveFrom,
            EffectiveTo = effectiveTo,
            Status = SystemRulebookStatus.Draft,
            AspectParadigm = aspectParadigm,
        };
    }

    public void Publish()
    {
        // Calling it again on a published rulebook does nothing. Calling it on a superseded one
        // throws, so a rulebook cannot move back to Published.
        if (Status == SystemRulebookStatus.Published) return;
        if (Status != SystemRulebookStatus.Draft)
            throw new InvalidOperationException($"Cannot publish a rulebook in status '{Status}'.");
        Status = SystemRulebookStatus.Published;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Supersede()
    {
        if (Status == SystemRulebookStatus.Superseded) return;
        // A Draft rulebook must be published before it can be superseded.
        if (Status != SystemRulebookStatus.Published)
            throw new InvalidOperationException($"Cannot supersede a rulebook in status '{Status}'.");
        Status = SystemRulebookStatus.Superseded;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordContentHash(string hash)
    {
        if (string.IsNullOrWhiteSpace(hash)) throw new ArgumentException("Hash is required", nameof(hash));
        ContentHash = hash.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkPrimarySource(Guid documentId)
    {
        // Only the empty Guid is rejected. Whether the document exists is not checked here.
        if (documentId == Guid.Empty) throw new ArgumentException("Document id is required", nameof(documentId));
        PrimarySourceDocumentId = documentId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Works in any status and can move the end date later or earlier. Because it takes a non-null
    /// date, it cannot make the rulebook open-ended again.
    /// </summary>
    public void UpdateEffectiveTo(DateOnly endDate)
    {
        if (endDate < EffectiveFrom)
            throw new ArgumentException("EffectiveTo must be on or after EffectiveFrom", nameof(endDate));
        EffectiveTo = endDate;
        UpdatedAt = DateTime.UtcNow;
    }
}
