/*
 * Citation attached to a rule source section. Create requires non-empty organization and section
 * ids and citation text, trims the text and URL, and turns a blank URL into null. Refresh later
 * changes only the sort order, URL and metadata, so the citation type and text are fixed after
 * creation.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class RuleSourceCitation : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RuleSourceSectionId { get; private set; }
    public RuleCitationType CitationType { get; private set; }
    public string CitationText { get; private set; } = string.Empty;
    public string? TargetUrl { get; private set; }
    public int SortOrder { get; private set; }
    public string? RawMetadataJson { get; private set; }

    public virtual RuleSourceSection Section { get; private set; } = null!;

    private RuleSourceCitation() { }

    public static RuleSourceCitation Create(
        Guid organizationId,
        Guid ruleSourceSectionId,
        RuleCitationType citationType,
        string citationText,
        int sortOrder = 0,
        string? targetUrl = null,
        string? rawMetadataJson = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization id is required", nameof(organizationId));
        if (ruleSourceSectionId == Guid.Empty)
            throw new ArgumentException("Section id is required", nameof(ruleSourceSectionId));
        // The blank check runs before trimming, so whitespace-only text throws.
        if (string.IsNullOrWhiteSpace(citationText))
            throw new ArgumentException("Citation text is required", nameof(citationText));

        return new RuleSourceCitation
        {
            OrganizationId = organizationId,
            RuleSourceSectionId = ruleSourceSectionId,
            CitationType = citationType,
            CitationText = citationText.Trim(),
            SortOrder = sortOrder,
            TargetUrl = string.IsNullOrWhiteSpace(targetUrl) ? null : targetUrl.Trim(),
            RawMetadataJson = rawMetadataJson
        };
    }

    /// <summary>
    /// The optional arguments behave differently: an omitted or blank targetUrl clears the stored
    /// URL, while a null rawMetadataJson keeps the existing metadata. Example: Refresh(2) gives
    /// SortOrder 2 and TargetUrl null, and leaves the metadata unchanged. UpdatedAt is not touched.
    /// </summary>
    public void Refresh(int sortOrder, string? targetUrl = null, string? rawMetadataJson = null)
    {
        SortOrder = sortOrder;
        TargetUrl = string.IsNullOrWhiteSpace(targetUrl) ? null : targetUrl.Trim();
        RawMetadataJson = rawMetadataJson ?? RawMetadataJson;
    }
}
