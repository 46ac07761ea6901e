/*
 * Tracks a player's appeal against one moderation action, with cached details of the original
 * action for audit. Create validates the text fields and starts the appeal as Pending.
 * StartReview, EscalateToSeniorReview, Approve and Deny then set Status, and none of them checks
 * the current Status, so any order is accepted. NotifyPlayer and AcknowledgeByPlayer record when
 * the player is told and when they respond. IsOverdue reads Status, Priority and SubmittedAt to
 * judge whether an open appeal has waited too long.
 */
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Domain.Entities.Moderation;

/// <summary>
/// Player appeal against a moderation action
/// </summary>
public class ModerationAppeal : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid UserId { get; private set; }
    public Guid ModerationActionId { get; private set; }
    public Guid? SuspensionId { get; private set; }
    public virtual UserSuspension? Suspension { get; private set; }

    // Appeal Details
    public string AppealReason { get; private set; } = string.Empty;
    public string PlayerStatement { get; private set; } = string.Empty;
    /// <summary>
    /// Holds a JSON array of strings, written by AttachEvidence and read back by GetEvidenceUrls.
    /// </summary>
    public string? Evidence { get; private set; } // JSON array of evidence
    public bool HasNewEvidence { get; private set; }
    public string? NewEvidenceDescription { get; private set; }

    // Original Action Info (cached for audit)
    public string OriginalActionType { get; private set; } = string.Empty;
    public DateTime OriginalActionDate { get; private set; }
    public string OriginalReason { get; private set; } = string.Empty;
    public int? DaysUntilEligible { get; private set; }

    // Appeal Status
    public AppealStatus Status { get; private set; }
    public AppealPriority? Priority { get; private set; }

    // Review
    public Guid? ReviewedBy { get; private set; }
    public DateTime? ReviewedAt { get; private set; }
    public string? ReviewNotes { get; private set; }
    public bool RequiresSeniorReview { get; private set; }

    // Decision
    public AppealDecision? Decision { get; private set; }
    public string? DecisionReason { get; private set; }
    public string? DecisionPublicMessage { get; private set; }
    public bool ActionReversed { get; private set; }
    public bool ActionReduced { get; private set; }
    public string? NewActionType { get; private set; }
    public DateTime? NewExpirationDate { get; private set; }

    // Player Notification
    public bool PlayerNotified { get; private set; }
    public DateTime? PlayerNotifiedAt { get; private set; }
    public bool PlayerAcknowledged { get; private set; }
    public DateTime? PlayerAcknowledgedAt { get; private set; }

    // Timestamps
    public DateTime SubmittedAt { get; private set; }
    /// <summary>
    /// Create sets this to the same instant as SubmittedAt.
    /// </summary>
    public DateTime EligibleAt { get; private set; }
    public DateTime? DecidedAt { get; private set; }

    private ModerationAppeal() { }

    public static ModerationAppeal Create(
        Guid organizationId,
        Guid userId,
        Guid moderationActionId,
        string originalActionType,
        DateTime originalActionDate,
        string originalReason,
        string appealReason,
        string playerStatement,
        Guid? suspensionId = null)
    {
        // Both checks reject null, empty and whitespace-only text with an ArgumentException that
        // names the parameter. The original action fields are not checked.
        if (string.IsNullOrWhiteSpace(appealReason))
            throw new ArgumentException("Appeal reason is required", nameof(appealReason));
        if (string.IsNullOrWhiteSpace(playerStatement))
            throw new ArgumentException("Player statement is required", nameof(playerStatement));

        return new ModerationAppeal
        {
            OrganizationId = organizationId,
            UserId = userId,
            ModerationActionId = moderationActionId,
            SuspensionId = suspensionId,
            OriginalActionType = originalActionType,
            OriginalActionDate = originalActionDate,
            OriginalReason = originalReason,
            AppealReason = appealReason,
            PlayerStatement = playerStatement,
            Status = AppealStatus.Pending,
            SubmittedAt = DateTime.UtcNow,
            EligibleAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A null or empty list sets HasNewEvidence to false and leaves Evidence and
    /// NewEvidenceDescription at their earlier values. A non-empty list replaces Evidence entirely
    /// rather than adding to it.
    /// </summary>
    public void AttachEvidence(List<string> evidenceUrls, string? description = null)
    {
        HasNewEvidence = evidenceUrls?.Any() == true;

        if (HasNewEvidence)
        {
            Evidence = JsonSerializer.Serialize(evidenceUrls);
            NewEvidenceDescription = description;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns a new list on each call. An empty or null Evidence gives an empty list, and so does
    /// stored JSON of null, through the ?? fallback. Malformed JSON makes JsonSerializer throw.
    /// </summary>
    public List<string> GetEvidenceUrls()
    {
        if (string.IsNullOrEmpty(Evidence)) return new List<string>();
        return JsonSerializer.Deserialize<List<string>>(Evidence) ?? new List<string>();
    }

    /// <summary>
    /// ReviewedAt marks when the review starts. Approve and Deny later change ReviewedBy but leave
    /// ReviewedAt alone. The priority chosen here sets the deadline that IsOverdue uses.
    /// </summary>
    public void StartReview(Guid reviewerId, AppealPriority priority = AppealPriority.Standard)
    {
        Status = AppealStatus.UnderReview;
        ReviewedBy = reviewerId;
        ReviewedAt = DateTime.UtcNow;
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Notes are appended, not replaced. A first escalation gives "Escalated: A", and a second one
    /// adds a blank line and then "Escalated: B". The Escalated status also takes the appeal out of
    /// IsOverdue's check.
    /// </summary>
    public void EscalateToSeniorReview(string reason)
    {
        RequiresSeniorReview = true;
        Status = AppealStatus.Escalated;
        ReviewNotes = string.IsNullOrEmpty(ReviewNotes) ? $"Escalated: {reason}" : ReviewNotes + $"\n\nEscalated: {reason}";
        UpdatedAt = DateTime.UtcNow;
    }

    public void Approve(Guid reviewerId, string reason, string publicMessage, bool reverse = true, bool reduce = false)
    {
        ReviewedBy = reviewerId;
        // reverse takes precedence. If reverse is true, the decision is ReversedFull whatever
        // reduce is. If reverse is false and reduce is true, it is ReducedPenalty. If both are
        // false, it is PolicyModification. Both flags are stored exactly as passed in.
        Decision = reverse ? AppealDecision.ReversedFull : reduce ? AppealDecision.ReducedPenalty : AppealDecision.PolicyModification;
        DecisionReason = reason;
        DecisionPublicMessage = publicMessage;
        ActionReversed = reverse;
        ActionReduced = reduce;
        Status = AppealStatus.Approved;
        DecidedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deny does not touch ActionReversed, ActionReduced, NewActionType or NewExpirationDate, so
    /// those fields keep any values set earlier.
    /// </summary>
    public void Deny(Guid reviewerId, string reason, string publicMessage)
    {
        ReviewedBy = reviewerId;
        Decision = AppealDecision.Upheld;
        DecisionReason = reason;
        DecisionPublicMessage = publicMessage;
        Status = AppealStatus.Denied;
        DecidedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void NotifyPlayer()
    {
        PlayerNotified = true;
        PlayerNotifiedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AcknowledgeByPlayer()
    {
        PlayerAcknowledged = true;
        PlayerAcknowledgedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public bool IsOverdue()
    {
        // Only Pending and UnderReview appeals can be overdue. Escalated, Approved and Denied
        // appeals always return false here.
        if (Status != AppealStatus.Pending && Status != AppealStatus.UnderReview) return false;

        var daysElapsed = (DateTime.UtcNow - SubmittedAt).TotalDays;
        // Urgent allows 1 day, High allows 3 days, and any other priority, including null, allows
        // 7 days. The comparison is strict, so a High appeal submitted 3.5 days ago is overdue and
        // one submitted 2.9 days ago is not.
        var targetDays = Priority == AppealPriority.Urgent ? 1 : Priority == AppealPriority.High ? 3 : 7;

        return daysElapsed > targetDays;
    }
}
