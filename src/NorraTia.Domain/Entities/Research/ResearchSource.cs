/*
 * Records one origin of research data: its type, name, URLs, retrieval time, an optional
 * reliability score, and raw or extracted content kept for auditing. The general Create takes the
 * type, name and score from the caller. The two specialised factories fix the source type and
 * preset the score. The collections hold the facts, photos, documents, links and summaries tied to
 * this source.
 */
namespace NorraTia.Domain.Entities.Research;

using NorraTia.SharedKernel;

/// <summary>
/// Tracks source of research data (Wikipedia, Grok, Archive.org, etc.).
/// Critical for migration attribution - no black box data.
/// </summary>
public class ResearchSource : BaseEntity
{
    public ResearchSourceType SourceType { get; private set; }
    public string SourceName { get; private set; } = string.Empty;
    public string? Url { get; private set; }
    public string? ArchivedUrl { get; private set; }

    public DateTimeOffset RetrievedAt { get; private set; }
    public DateTimeOffset? LastVerifiedAt { get; private set; }

    /// <summary>
    /// UpdateReliabilityScore accepts 1 to 5. The factories set 3 or 4, or pass the caller's value
    /// through unchanged.
    /// </summary>
    public int? ReliabilityScore { get; private set; }

    // Store full response for audit trail
    public string? RawContent { get; private set; }
    public string? ExtractedData { get; private set; }

    public Guid? CreatedByUserId { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? Status { get; private set; }
    public Guid? AssignedToId { get; private set; }
    public virtual NorraTia.Domain.Identity.ApplicationUser? AssignedTo { get; private set; }
    /// <summary>
    /// This collection and the four below start as empty lists, so a new source's navigation
    /// collections are never null.
    /// </summary>
    public virtual ICollection<ResearchFact> Facts { get; private set; } = new List<ResearchFact>();
    public virtual ICollection<ResearchPhoto> Photos { get; private set; } = new List<ResearchPhoto>();
    public virtual ICollection<ResearchDocument> Documents { get; private set; } = new List<ResearchDocument>();
    public virtual ICollection<ResearchExternalLink> ExternalLinks { get; private set; } = new List<ResearchExternalLink>();
    public virtual ICollection<ResearchEntitySummary> EntitySummaries { get; private set; } = new List<ResearchEntitySummary>();

    private ResearchSource() { }

    public static ResearchSource Create(
        ResearchSourceType sourceType,
        string sourceName,
        string? url = null,
        int? reliabilityScore = null,
        Guid? createdByUserId = null)
    {
        return new ResearchSource
        {
            SourceType = sourceType,
            SourceName = sourceName,
            Url = url,
            RetrievedAt = DateTimeOffset.UtcNow,
            ReliabilityScore = reliabilityScore,
            CreatedByUserId = createdByUserId
        };
    }

    /// <summary>
    /// Fixes the type to Api and the score to 3, and keeps the full raw response. No URL is
    /// recorded.
    /// </summary>
    public static ResearchSource CreateFromGrok(
        string rawContent,
        string? extractedData = null)
    {
        return new ResearchSource
        {
            SourceType = ResearchSourceType.Api,
            SourceName = "Grok AI",
            RetrievedAt = DateTimeOffset.UtcNow,
            ReliabilityScore = 3,
            RawContent = rawContent,
            ExtractedData = extractedData
        };
    }

    /// <summary>
    /// Fixes the type to Website and the score to 4. The URL is a required parameter here, while
    /// the raw content is optional.
    /// </summary>
    public static ResearchSource CreateFromWebScrape(
        string sourceName,
        string url,
        string? rawContent = null)
    {
        return new ResearchSource
        {
            SourceType = ResearchSourceType.Website,
            SourceName = sourceName,
            Url = url,
            RetrievedAt = DateTimeOffset.UtcNow,
            ReliabilityScore = 4,
            RawContent = rawContent
        };
    }

    /// <summary>
    /// Like the two setters below, this overwrites the previous value without any checks.
    /// </summary>
    public void SetArchivedUrl(string archivedUrl)
    {
        ArchivedUrl = archivedUrl;
    }

    public void SetRawContent(string rawContent)
    {
        RawContent = rawContent;
    }

    public void SetExtractedData(string extractedData)
    {
        ExtractedData = extractedData;
    }

    /// <summary>
    /// Only stamps the verification time. The reliability score stays as it was.
    /// </summary>
    public void MarkVerified()
    {
        LastVerifiedAt = DateTimeOffset.UtcNow;
    }

    public void UpdateReliabilityScore(int score)
    {
        // The range is inclusive: 5 is stored, while 0 or 6 throws and the old score stays.
        if (score < 1 || score > 5)
            throw new ArgumentOutOfRangeException(nameof(score), "Reliability score must be between 1 and 5");

        ReliabilityScore = score;
    }
}
