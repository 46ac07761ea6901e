/*
 * Records one user's flag on a piece of content and moves it from Pending to Reviewed or
 * Dismissed. Create is the only way to build an instance, because the constructor is private, and
 * it rejects a blank content type or reason. MarkReviewed and Dismiss both stamp the reviewer and
 * the review time, and differ only in the status string they set.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Flag content for moderation review
/// </summary>
public class ContentFlag : BaseEntity
{
    public Guid ContentId { get; private set; }
    public string ContentType { get; private set; } = string.Empty;
    public Guid FlaggedBy { get; private set; }
    public string Reason { get; private set; } = string.Empty;
    public string? Details { get; private set; }
    public string Status { get; private set; } = "Pending"; // Pending, Reviewed, Dismissed
    public Guid? ReviewedBy { get; private set; }
    public DateTime? ReviewedAt { get; private set; }
    public Guid? ModerationItemId { get; private set; }
    public string? FlagType { get; private set; }
    public bool Resolved { get; private set; }

    private ContentFlag() { }

    public static ContentFlag Create(Guid contentId, string contentType, Guid flaggedBy, string reason, string? details = null)
    {
        if (string.IsNullOrWhiteSpace(contentType))
            throw new ArgumentException("Content type is required", nameof(contentType));
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Reason is required", nameof(reason));

        // Details is trimmed, so "  spam link  " is stored as "spam link", and null stays null.
        return new ContentFlag
        {
            Id = Guid.NewGuid(),
            ContentId = contentId,
            ContentType = contentType,
            FlaggedBy = flaggedBy,
            Reason = reason,
            Details = details?.Trim(),
            Status = "Pending",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Neither this method nor Dismiss checks the current Status. A later call overwrites the
    /// reviewer and time and switches the status.
    /// </summary>
    public void MarkReviewed(Guid reviewerId)
    {
        Status = "Reviewed";
        ReviewedBy = reviewerId;
        ReviewedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Dismiss(Guid reviewerId)
    {
        Status = "Dismissed";
        ReviewedBy = reviewerId;
        ReviewedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
