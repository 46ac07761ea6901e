/*
 * Stores one section of a rule source document, keyed within its document by SectionKey, with its
 * plain text, optional HTML and a content hash supplied by the caller. Create is the only way to
 * build an instance and it checks the ids and the required strings. UpdateContent rewrites just
 * the text-bearing fields, while Refresh rewrites everything except the organization, the document
 * and the section key. All three trim strings and turn blank optional text into null, so stored
 * values carry no surrounding whitespace. RawMetadataJson differs: in both update paths a null
 * argument keeps the existing value.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class RuleSourceSection : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RuleSourceDocumentId { get; private set; }
    public string SectionKey { get; private set; } = string.Empty;
    public string SectionNumber { get; private set; } = string.Empty;
    public string Heading { get; private set; } = string.Empty;
    public string? SubpartKey { get; private set; }
    public string? SubpartHeading { get; private set; }
    public int SortOrder { get; private set; }
    public string? SourceUrl { get; private set; }
    public DateOnly? EffectiveDate { get; private set; }
    /// <summary>
    /// May be empty: Create, UpdateContent and Refresh all map a null fullText to an empty string
    /// instead of rejecting it, unlike Heading and ContentHash.
    /// </summary>
    public string FullText { get; private set; } = string.Empty;
    public string? HtmlContent { get; private set; }
    /// <summary>
    /// Only stored and trimmed here; nothing in this class derives it from FullText, so keeping it
    /// consistent with the text is up to the caller.
    /// </summary>
    public string ContentHash { get; private set; } = string.Empty;
    public bool IsReserved { get; private set; }
    public bool IsAppendix { get; private set; }
    /// <summary>
    /// Stored untrimmed and unchecked. Once set it can be replaced but not cleared through the
    /// update methods, because there null means keep the current value.
    /// </summary>
    public string? RawMetadataJson { get; private set; }

    public virtual RuleSourceDocument Document { get; private set; } = null!;
    /// <summary>
    /// Starts as an empty list, so citations can be added to a new section before any are loaded.
    /// </summary>
    public virtual ICollection<RuleSourceCitation> Citations { get; private set; } = new List<RuleSourceCitation>();

    private RuleSourceSection()
    {
    }

    public static RuleSourceSection Create(
        Guid organizationId,
        Guid ruleSourceDocumentId,
        string sectionKey,
        string sectionNumber,
        string heading,
        int sortOrder,
        string fullText,
        string contentHash,
        string? htmlContent = null,
        string? sourceUrl = null,
        DateOnly? effectiveDate = null,
        string? subpartKey = null,
        string? subpartHeading = null,
        bool isReserved = false,
        bool isAppendix = false,
        string? rawMetadataJson = null)
    {
        // The checks run in parameter order, so the first missing value decides which
        // ArgumentException is thrown; fullText is not among the required values.
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization id is required", nameof(organizationId));
        if (ruleSourceDocumentId == Guid.Empty) throw new ArgumentException("Document id is required", nameof(ruleSourceDocumentId));
        if (string.IsNullOrWhiteSpace(sectionKey)) throw new ArgumentException("Section key is required", nameof(sectionKey));
        if (string.IsNullOrWhiteSpace(sectionNumber)) throw new ArgumentException("Section number is required", nameof(sectionNumber));
        if (string.IsNullOrWhiteSpace(heading)) throw new ArgumentException("Heading is required", nameof(heading));
        if (string.IsNullOrWhiteSpace(contentHash)) throw new ArgumentException("Content hash is required", nameof(contentHash));

        // Example: sectionKey " 12.3 " and subpartKey "  " are stored as "12.3" and null.
        return new RuleSourceSection
        {
            OrganizationId = organizationId,
            RuleSourceDocumentId = ruleSourceDocumentId,
            SectionKey = sectionKey.Trim(),
            SectionNumber = sectionNumber.Trim(),
            Heading = heading.Trim(),
            SubpartKey = string.IsNullOrWhiteSpace(subpartKey) ? null : subpartKey.Trim(),
            SubpartHeading = string.IsNullOrWhiteSpace(subpartHeading) ? null : subpartHeading.Trim(),
            SortOrder = sortOrder,
            SourceUrl = string.IsNullOrWhiteSpace(sourceUrl) ? null : sourceUrl.Trim(),
            EffectiveDate = effectiveDate,
            FullText = fullText?.Trim() ?? string.Empty,
            HtmlContent = string.IsNullOrWhiteSpace(htmlContent) ? null : htmlContent.Trim(),
            ContentHash = contentHash.Trim(),
            IsReserved = isReserved,
            IsAppendix = isAppendix,
            RawMetadataJson = rawMetadataJson
        };
    }

    /// <summary>
    /// Changes only the content fields; SectionNumber, SortOrder, the subpart fields, SourceUrl,
    /// EffectiveDate and both flags keep their values.
    /// </summary>
    public void UpdateContent(
        string heading,
        string fullText,
        string contentHash,
        string? htmlContent,
        string? rawMetadataJson)
    {
        if (string.IsNullOrWhiteSpace(heading)) throw new ArgumentException("Heading is required", nameof(heading));
        if (string.IsNullOrWhiteSpace(contentHash)) throw new ArgumentException("Content hash is required", nameof(contentHash));

        Heading = heading.Trim();
        FullText = fullText?.Trim() ?? string.Empty;
        ContentHash = contentHash.Trim();
        HtmlContent = string.IsNullOrWhiteSpace(htmlContent) ? null : htmlContent.Trim();
        // A null rawMetadataJson keeps the previous metadata, so passing null means unchanged
        // rather than clear.
        RawMetadataJson = rawMetadataJson ?? RawMetadataJson;
    }

    /// <summary>
    /// Re-applies a full set of source values while keeping the section's identity. OrganizationId,
    /// RuleSourceDocumentId and SectionKey are not parameters, so a refreshed row stays the same
    /// section of the same document.
    /// </summary>
    public void Refresh(
        string sectionNumber,
        string heading,
        int sortOrder,
        string fullText,
        string contentHash,
        string? htmlContent = null,
        string? sourceUrl = null,
        DateOnly? effectiveDate = null,
        string? subpartKey = null,
        string? subpartHeading = null,
        bool isReserved = false,
        bool isAppendix = false,
        string? rawMetadataJson = null)
    {
        if (string.IsNullOrWhiteSpace(sectionNumber)) throw new ArgumentException("Section number is required", nameof(sectionNumber));
        if (string.IsNullOrWhiteSpace(heading)) throw new ArgumentException("Heading is required", nameof(heading));
        if (string.IsNullOrWhiteSpace(contentHash)) throw new ArgumentException("Content hash is required", nameof(contentHash));

        SectionNumber = sectionNumber.Trim();
        Heading = heading.Trim();
        SortOrder = sortOrder;
        // Unlike the metadata, omitted optional arguments overwrite: calling Refresh without
        // sourceUrl sets SourceUrl to null, and calling it without isReserved resets IsReserved to
        // false.
        SourceUrl = string.IsNullOrWhiteSpace(sourceUrl) ? null : sourceUrl.Trim();
        EffectiveDate = effectiveDate;
        SubpartKey = string.IsNullOrWhiteSpace(subpartKey) ? null : subpartKey.Trim();
        SubpartHeading = string.IsNullOrWhiteSpace(subpartHeading) ? null : subpartHeading.Trim();
        FullText = fullText?.Trim() ?? string.Empty;
        HtmlContent = string.IsNullOrWhiteSpace(htmlContent) ? null : htmlContent.Trim();
        ContentHash = contentHash.Trim();
        IsReserved = isReserved;
        IsAppendix = isAppendix;
        RawMetadataJson = rawMetadataJson ?? RawMetadataJson;
    }
}
