/*
 * Models a user's report against a piece of content within an organization and carries it through
 * review, escalation and appeal. Create starts a report as Pending and gets its priority from the
 * reason through DeterminePriority. Review then closes it as Dismissed or Resolved. Escalate
 * raises the priority, and Appeal followed by ReviewAppeal moves the report to UnderAppeal and
 * then to an appeal outcome. Every transition stamps UpdatedAt with UTC time, while all properties
 * stay publicly settable.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Content Report - User reports of inappropriate content or behavior
/// </summary>
public class ContentReport : BaseEntity, ITenantEntity
{
    /// <summary>
    /// OrganizationId is the tenant key required by ITenantEntity.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public Guid ReporterId { get; set; }
    public virtual ApplicationUser Reporter { get; set; } = null!;

    // Reported content
    public ContentType ContentType { get; set; }
    public Guid ContentId { get; set; }
    public string ContentUrl { get; set; } = string.Empty;
    public string ContentSnapshot { get; set; } = string.Empty; // JSON snapshot

    public Guid? ReportedUserId { get; set; }
    public virtual ApplicationUser? ReportedUser { get; set; }

    // Report details
    public ReportReason Reason { get; set; }
    public string? Category { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? AdditionalInfo { get; set; }
    public string? ScreenshotUrls { get; set; } // JSON array

    // Related reports
    public string? RelatedContentIds { get; set; } // JSON array for duplicate detection

    // Moderation
    public ReportStatus Status { get; set; }
    public ModerationPriority Priority { get; set; } = ModerationPriority.Normal;

    public DateTime? ReviewedAt { get; set; }
    public Guid? ReviewedBy { get; set; }
    public virtual ApplicationUser? Reviewer { get; set; }
    public string? ReviewNotes { get; set; }

    public ModerationAction? ActionTaken { get; set; }
    public DateTime? ActionTakenAt { get; set; }

    // Escalation
    public bool IsEscalated { get; set; }
    public DateTime? EscalatedAt { get; set; }
    public Guid? EscalatedTo { get; set; }
    public string? EscalationReason { get; set; }

    // Appeal
    public bool IsAppealed { get; set; }
    public DateTime? AppealedAt { get; set; }
    public string? AppealReason { get; set; }
    public AppealStatus? AppealStatus { get; set; }
    public DateTime? AppealReviewedAt { get; set; }
    public Guid? AppealReviewedBy { get; set; }

    // Metadata
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? Metadata { get; set; } // JSON

    /// <summary>
    /// Id comes from SequentialGuid rather than Guid.NewGuid. OrganizationId, ContentUrl,
    /// ContentSnapshot and ReportedUserId are not set here and keep their defaults.
    /// </summary>
    public static ContentReport Create(
        Guid reporterId,
        ContentType contentType,
        Guid contentId,
        ReportReason reason,
        string description)
    {
        return new ContentReport
        {
            Id = SequentialGuid.NewGuid(),
            ReporterId = reporterId,
            ContentType = contentType,
            ContentId = contentId,
            Reason = reason,
            Description = description,
            Status = ReportStatus.Pending,
            Priority = DeterminePriority(reason),
            CreatedAt = DateTime.UtcNow
        };
    }

    private static ModerationPriority DeterminePriority(ReportReason reason)
    {
        return reason switch
        {
            ReportReason.IllegalContent => ModerationPriority.Critical,
            ReportReason.ChildSafety => ModerationPriority.Critical,
            ReportReason.Violence => ModerationPriority.High,
            ReportReason.Harassment => ModerationPriority.High,
            ReportReason.HateSpeech => ModerationPriority.High,
            ReportReason.SexualContent => ModerationPriority.High,
            ReportReason.Scam => ModerationPriority.High,
            ReportReason.Spam => ModerationPriority.Low,
            ReportReason.Copyright => ModerationPriority.Normal,
            ReportReason.Misinformation => ModerationPriority.Normal,
            _ => ModerationPriority.Normal
        };
    }

    public void Review(Guid reviewerId, string notes, ModerationAction action)
    {
        ReviewedAt = DateTime.UtcNow;
        ReviewedBy = reviewerId;
        ReviewNotes = notes;
        ActionTaken = action;
        ActionTakenAt = DateTime.UtcNow;
        // A None action yields Dismissed, and any other action yields Resolved. ActionTakenAt is
        // stamped even when the action is None.
        Status = action == ModerationAction.None ? ReportStatus.Dismissed : ReportStatus.Resolved;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets High, except that a Critical report stays Critical.
    /// </summary>
    public void Escalate(Guid escalateTo, string reason)
    {
        IsEscalated = true;
        EscalatedAt = DateTime.UtcNow;
        EscalatedTo = escalateTo;
        EscalationReason = reason;
        Priority = Priority == ModerationPriority.Critical ? ModerationPriority.Critical : ModerationPriority.High;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Appeal(string reason)
    {
        IsAppealed = true;
        AppealedAt = DateTime.UtcNow;
        AppealReason = reason;
        AppealStatus = Enums.AppealStatus.Pending;
        // Status becomes UnderAppeal whatever it was before, and AppealStatus stays Pending until
        // ReviewAppeal records a decision.
        Status = ReportStatus.UnderAppeal;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ReviewAppeal(Guid reviewerId, AppealStatus status, string notes)
    {
        AppealReviewedAt = DateTime.UtcNow;
        AppealReviewedBy = reviewerId;
        AppealStatus = status;
        // The notes are appended, not replaced, so the first review's notes are kept. If
        // ReviewNotes is null, C# concatenation treats it as empty and the result begins with the
        // two line breaks.
        ReviewNotes = ReviewNotes + "\n\nAppeal Review: " + notes;
        // Only Approved maps to AppealApproved. Any other status passed in, including Pending,
        // yields AppealRejected.
        Status = status == Enums.AppealStatus.Approved ? ReportStatus.AppealApproved : ReportStatus.AppealRejected;
        UpdatedAt = DateTime.UtcNow;
    }
}
