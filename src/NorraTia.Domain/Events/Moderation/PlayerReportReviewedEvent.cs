/*
 * Records the result of a moderator's review of a player report. It names the report,
 * organization, reporter, reported player and reviewing moderator, and holds the outcome and
 * reason text plus two optional fields for the action taken and review notes.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events.Moderation;

/// <summary>
/// Domain event raised when a player report is reviewed and adjudicated by a moderator.
/// </summary>
public sealed class PlayerReportReviewedEvent : IDomainEvent
{
    public Guid ReportId { get; }
    public Guid OrganizationId { get; }
    public Guid ReporterId { get; }
    public Guid ReportedPlayerId { get; }
    public Guid ReviewedByModeratorId { get; }
    public string Outcome { get; }
    public string Reason { get; }
    public string? ActionTaken { get; }
    public string? ReviewNotes { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// The parameterless form fills the ids with Guid.Empty and Outcome and Reason with empty
    /// strings. It leaves ActionTaken and ReviewNotes null and stamps OccurredAt with the current
    /// UTC time.
    /// </summary>
    public PlayerReportReviewedEvent()
    {
        ReportId = Guid.Empty;
        OrganizationId = Guid.Empty;
        ReporterId = Guid.Empty;
        ReportedPlayerId = Guid.Empty;
        ReviewedByModeratorId = Guid.Empty;
        Outcome = string.Empty;
        Reason = string.Empty;
        ActionTaken = null;
        ReviewNotes = null;
        OccurredAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Arguments are stored unchecked; only actionTaken and reviewNotes are declared nullable, and
    /// OccurredAt is whatever time the caller passes.
    /// </summary>
    public PlayerReportReviewedEvent(
        Guid reportId,
        Guid organizationId,
        Guid reporterId,
        Guid reportedPlayerId,
        Guid reviewedByModeratorId,
        string outcome,
        string reason,
        string? actionTaken,
        string? reviewNotes,
        DateTime occurredAt)
    {
        ReportId = reportId;
        OrganizationId = organizationId;
        ReporterId = reporterId;
        ReportedPlayerId = reportedPlayerId;
        ReviewedByModeratorId = reviewedByModeratorId;
        Outcome = outcome;
        Reason = reason;
        ActionTaken = actionTaken;
        ReviewNotes = reviewNotes;
        OccurredAt = occurredAt;
    }
}
