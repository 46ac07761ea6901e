/*
 * Describes a newly filed player report: the report, organization, reporter and reported player
 * ids, its reason, severity and category text, and the time it occurred. Properties are read-only
 * once built.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events.Moderation;

/// <summary>
/// Domain event raised when a new player report is submitted.
/// </summary>
public sealed class PlayerReportSubmittedEvent : IDomainEvent
{
    public Guid ReportId { get; }
    public Guid OrganizationId { get; }
    public Guid ReporterId { get; }
    public Guid ReportedPlayerId { get; }
    public string Reason { get; }
    public string Severity { get; }
    public string Category { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// With no arguments the ids are Guid.Empty, the three text fields are empty strings, and
    /// OccurredAt is the current UTC time.
    /// </summary>
    public PlayerReportSubmittedEvent()
    {
        ReportId = Guid.Empty;
        OrganizationId = Guid.Empty;
        ReporterId = Guid.Empty;
        ReportedPlayerId = Guid.Empty;
        Reason = string.Empty;
        Severity = string.Empty;
        Category = string.Empty;
        OccurredAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Every argument is copied into its property without validation, and OccurredAt is taken from
    /// the caller.
    /// </summary>
    public PlayerReportSubmittedEvent(
        Guid reportId,
        Guid organizationId,
        Guid reporterId,
        Guid reportedPlayerId,
        string reason,
        string severity,
        string category,
        DateTime occurredAt)
    {
        ReportId = reportId;
        OrganizationId = organizationId;
        ReporterId = reporterId;
        ReportedPlayerId = reportedPlayerId;
        Reason = reason;
        Severity = severity;
        Category = category;
        OccurredAt = occurredAt;
    }
}
