/*
 * Captures a moderation report filed by a reporting user against another user, a piece of content,
 * or both. Create checks the input and starts the report as Pending. StartReview, Resolve and
 * Dismiss then set the status to UnderReview, Resolved or Dismissed. These statuses are plain
 * strings and none of the methods checks the current status, so any of them can be called from any
 * state.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class UserReport : BaseEntity
{
    public Guid? ReportedUserId { get; private set; }
    public virtual ApplicationUser? ReportedUser { get; private set; }

    public Guid? ReportedContentId { get; private set; }
    public string? ReportedContentType { get; private set; }

    public Guid ReportingUserId { get; private set; }
    public virtual ApplicationUser ReportingUser { get; private set; } = null!;

    public string Reason { get; private set; } = string.Empty;
    public string? Details { get; private set; }

    public string Status { get; private set; } = "Pending";

    public Guid? ReviewedBy { get; private set; }
    public virtual ApplicationUser? Reviewer { get; private set; }
    public DateTime? ReviewedAt { get; private set; }
    public string? ReviewNotes { get; private set; }
    public string? ActionTaken { get; private set; }

    private UserReport() { }

    public static UserReport Create(
        Guid reportingUserId,
        string reason,
        string? details = null,
        Guid? reportedUserId = null,
        Guid? reportedContentId = null,
        string? reportedContentType = null)
    {
        if (reportingUserId == Guid.Empty)
            throw new ArgumentException("Reporting user ID cannot be empty", nameof(reportingUserId));

        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Reason is required", nameof(reason));

        // At least one target is required; ReportedContentType is not checked against
        // ReportedContentId, so either can be set without the other.
        if (reportedUserId == null && reportedContentId == null)
            throw new ArgumentException("Either user or content must be reported");

        return new UserReport
        {
            Id = Guid.NewGuid(),
            ReportingUserId = reportingUserId,
            ReportedUserId = reportedUserId,
            ReportedContentId = reportedContentId,
            ReportedContentType = reportedContentType,
            Reason = reason,
            Details = details,
            Status = "Pending",
            CreatedAt = DateTime.UtcNow
        };
    }

    public void StartReview(Guid reviewerId)
    {
        Status = "UnderReview";
        ReviewedBy = reviewerId;
        ReviewedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Keeps any ReviewedBy set earlier by StartReview and overwrites ReviewedAt with the time of
    /// resolution; if StartReview was never called, ReviewedBy stays null.
    /// </summary>
    public void Resolve(string actionTaken, string? reviewNotes = null)
    {
        Status = "Resolved";
        ActionTaken = actionTaken;
        ReviewNotes = reviewNotes;
        ReviewedAt = DateTime.UtcNow;
    }

    public void Dismiss(string? reviewNotes = null)
    {
        // Any ActionTaken left by an earlier Resolve call stays in place.
        Status = "Dismissed";
        ReviewNotes = reviewNotes;
        ReviewedAt = DateTime.UtcNow;
    }
}
