using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Five-Whys post-incident retrospective. Bundles the cause-analysis narrative, the consequence
/// summary, the lessons learned and the (optional) 90-Day Era Reference citation. Anchored to an
/// <see cref="IncidentChain"/>.
/// </summary>
public class IncidentRetrospective : BaseEntity, ITenantEntity
{
    /// <summary>
    /// OrganizationId is publicly settable and not validated, unlike the other ids, so an empty
    /// Guid passes creation.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Source incident chain.</summary>
    public Guid IncidentChainId { get; private set; }

    /// <summary>UTC instant the retrospective was generated (timeline anchor; not necessarily publish time).</summary>
    public DateTime GeneratedAt { get; private set; }

    /// <summary>Five-Whys cause-analysis narrative (free-text).</summary>
    public string CauseAnalysis { get; private set; } = string.Empty;

    /// <summary>Consequence summary covering cross-unit OOS propagation + service-interruption narrative.</summary>
    public string ConsequenceSummary { get; private set; } = string.Empty;

    /// <summary>Lessons-learned summary.</summary>
    public string LessonsLearned { get; private set; } = string.Empty;

    /// <summary>
    /// Optional 90-Day Era Reference citation. Paired with EraReferenceContext.
    /// </summary>
    public string? EraReferenceCitation { get; private set; }

    /// <summary>Optional 90-Day Era Reference context (free-text rationale tying citation to retrospective findings).</summary>
    public string? EraReferenceContext { get; private set; }

    /// <summary>Identifier of the actor (analyst or AI service) that authored the retrospective body.</summary>
    public string GeneratedBy { get; private set; } = string.Empty;

    /// <summary>Optional AI-prompt version stamp.</summary>
    public string? PromptVersion { get; private set; }

    /// <summary>Lifecycle status (Draft / Published / Archived).</summary>
    public RetrospectiveStatus Status { get; private set; }

    /// <summary>UTC instant the retrospective transitioned to Published (null until publish).</summary>
    public DateTime? PublishedAt { get; private set; }

    private IncidentRetrospective() { }

    /// <summary>
    /// Creates a draft retrospective anchored to its incident chain. Caller persists via repository;
    /// publish lifecycle invoked separately via <see cref="Publish"/>.
    /// </summary>
    public static IncidentRetrospective CreateDraft(
        Guid organizationId,
        Guid incidentChainId,
        string causeAnalysis,
        string consequenceSummary,
        string lessonsLearned,
        string generatedBy,
        DateTime? generatedAt = null,
        string? eraReferenceCitation = null,
        string? eraReferenceContext = null,
        string? promptVersion = null,
        string? createdBy = null)
    {
        // Every body section must carry non-blank text; a draft with any empty section cannot be
        // created.
        if (incidentChainId == Guid.Empty)
            throw new ArgumentException("IncidentChainId is required", nameof(incidentChainId));
        if (string.IsNullOrWhiteSpace(causeAnalysis))
            throw new ArgumentException("CauseAnalysis is required", nameof(causeAnalysis));
        if (string.IsNullOrWhiteSpace(consequenceSummary))
            throw new ArgumentException("ConsequenceSummary is required", nameof(consequenceSummary));
        if (string.IsNullOrWhiteSpace(lessonsLearned))
            throw new ArgumentException("LessonsLearned is required", nameof(lessonsLearned));
        if (string.IsNullOrWhiteSpace(generatedBy))
            throw new ArgumentException("GeneratedBy is required", nameof(generatedBy));
        // Length limits apply to the trimmed text, so surrounding whitespace does not count toward
        // the 100, 500, 2000 and 50 character caps.
        if (generatedBy.Trim().Length > 100)
            throw new ArgumentException("GeneratedBy exceeds 100 characters", nameof(generatedBy));
        // The citation and its context are checked and normalised independently; either may be set
        // without the other.
        if (eraReferenceCitation != null && eraReferenceCitation.Trim().Length > 500)
            throw new ArgumentException("EraReferenceCitation exceeds 500 characters", nameof(eraReferenceCitation));
        if (eraReferenceContext != null && eraReferenceContext.Trim().Length > 2000)
            throw new ArgumentException("EraReferenceContext exceeds 2000 characters", nameof(eraReferenceContext));
        if (promptVersion != null && promptVersion.Trim().Length > 50)
            throw new ArgumentException("PromptVersion exceeds 50 characters", nameof(promptVersion));

        // GeneratedAt is the later floor for PublishedAt, so a back-dated GeneratedAt permits an
        // equally back-dated publish.
        var effectiveGeneratedAt = generatedAt ?? DateTime.UtcNow;
        if (effectiveGeneratedAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("GeneratedAt cannot be more than 5 minutes in the future", nameof(generatedAt));

        return new IncidentRetrospective
        {
            OrganizationId = organizationId,
            IncidentChainId = incidentChainId,
            GeneratedAt = effectiveGeneratedAt,
            CauseAnalysis = causeAnalysis.Trim(),
            ConsequenceSummary = consequenceSummary.Trim(),
            LessonsLearned = lessonsLearned.Trim(),
            EraReferenceCitation = NormaliseOptional(eraReferenceCitation),
            EraReferenceContext = NormaliseOptional(eraReferenceContext),
            GeneratedBy = generatedBy.Trim(),
            PromptVersion = NormaliseOptional(promptVersion),
            Status = RetrospectiveStatus.Draft,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>Revises the cause-analysis narrative; scoped to Draft status only.</summary>
    public void ReviseBody(string causeAnalysis, string consequenceSummary, string lessonsLearned)
    {
        // The draft check runs before argument validation, so a non-draft throws
        // InvalidOperationException even for bad input.
        EnsureDraft();
        if (string.IsNullOrWhiteSpace(causeAnalysis))
            throw new ArgumentException("CauseAnalysis is required", nameof(causeAnalysis));
        if (string.IsNullOrWhiteSpace(consequenceSummary))
            throw new ArgumentException("ConsequenceSummary is required", nameof(consequenceSummary));
        if (string.IsNullOrWhiteSpace(lessonsLearned))
            throw new ArgumentException("LessonsLearned is required", nameof(lessonsLearned));

        // All three sections are replaced together; there is no partial update.
        CauseAnalysis = causeAnalysis.Trim();
        ConsequenceSummary = consequenceSummary.Trim();
        LessonsLearned = lessonsLearned.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Sets the optional 90-Day Era Reference citation + context; scoped to Draft status only.</summary>
    public void SetEraReference(string? citation, string? context)
    {
        // Passing null or blank for either value clears that field rather than leaving it
        // unchanged.
        EnsureDraft();
        if (citation != null && citation.Trim().Length > 500)
            throw new ArgumentException("EraReferenceCitation exceeds 500 characters", nameof(citation));
        if (context != null && context.Trim().Length > 2000)
            throw new ArgumentException("EraReferenceContext exceeds 2000 characters", nameof(context));

        EraReferenceCitation = NormaliseOptional(citation);
        EraReferenceContext = NormaliseOptional(context);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Publishes the retrospective (Draft-only; throws when not in Draft status).</summary>
    public void Publish(DateTime? publishedAt = null)
    {
        // Publishing is one-way: once Published, EnsureDraft blocks any further body or reference
        // edits.
        EnsureDraft();
        var effectivePublishedAt = publishedAt ?? DateTime.UtcNow;
        if (effectivePublishedAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("PublishedAt cannot be more than 5 minutes in the future", nameof(publishedAt));
        // The publish time may not precede generation; equal instants are allowed.
        if (effectivePublishedAt < GeneratedAt)
            throw new ArgumentException("PublishedAt cannot precede GeneratedAt", nameof(publishedAt));

        Status = RetrospectiveStatus.Published;
        PublishedAt = effectivePublishedAt;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Archives a Published retrospective (frozen but preserved).</summary>
    public void Archive()
    {
        // Only Published moves to Archived; a Draft must be published first and an Archived record
        // cannot be re-archived.
        if (Status != RetrospectiveStatus.Published)
            throw new InvalidOperationException($"Only a Published retrospective may be archived; current status is {Status}");
        Status = RetrospectiveStatus.Archived;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Guard shared by every mutator, so Published and Archived records stay frozen.
    /// </summary>
    private void EnsureDraft()
    {
        if (Status != RetrospectiveStatus.Draft)
            throw new InvalidOperationException($"Cannot mutate retrospective in status {Status}; only drafts are mutable");
    }

    private static string? NormaliseOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
