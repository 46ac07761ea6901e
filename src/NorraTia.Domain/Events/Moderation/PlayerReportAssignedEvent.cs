/*
 * Carries the details of a player report being handed to a moderator: the report, organization,
 * moderator and reported player ids, plus the report's reason and severity text and the time it
 * happened.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events.Moderation;

/// <summary>
/// Domain event raised when a player report is assigned to a moderator for review.
/// </summary>
public sealed class PlayerReportAssignedEvent : IDomainEvent
{
    public Guid ReportId { get; }
    public Guid OrganizationId { get; }
    public Guid AssignedModeratorId { get; }
    public Guid ReportedPlayerId { get; }
    public string Reason { get; }
    public string Severity { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// With no arguments every id is Guid.Empty, the strings are empty rather than null, and
    /// OccurredAt takes the current UTC time at construction.
    /// </summary>
    public PlayerReportAssignedEvent()
    {
        ReportId = Guid.Empty;
        OrganizationId = Guid.Empty;
        AssignedModeratorId = Guid.Empty;
        ReportedPlayerId = Guid.Empty;
        Reason = string.Empty;
        Severity = string.Empty;
        OccurredAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stores each argument as given with no checks; OccurredAt comes from the caller rather than
    /// the clock.
    /// </summary>
    public PlayerReportAssignedEvent(
        Guid reportId,
        Guid organizationId,
        Guid assignedModeratorId,
        Guid reportedPlayerId,
        string reason,
        string severity,
        DateTime occurredAt)
    {
        ReportId = reportId;
        OrganizationId = organizationId;
        AssignedModeratorId = assignedModeratorId;
        ReportedPlayerId = reportedPlayerId;
        Reason = reason;
        Severity = severity;
        OccurredAt = occurredAt;
    }
}
