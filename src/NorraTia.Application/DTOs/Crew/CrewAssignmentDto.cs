/*
 * Records one crew member's assignment to a train, with the role, the optional crew change point
 * and connection, and the DCC address. It also carries assignment timing and status, plus the
 * member's name and callsign joined in for display.
 */
using System;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.DTOs.Crew;

public class CrewAssignmentDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string PublicId { get; set; } = string.Empty;

    public Guid CrewMemberId { get; set; }
    public Guid TrainId { get; set; }
    public Guid? CrewChangePointId { get; set; }
    public int DccAddress { get; set; }
    public Guid? ConnectionId { get; set; }

    public CrewRole Role { get; set; }

    public Guid? AssignedByUserId { get; set; }
    public DateTime AssignedAtUtc { get; set; }
    public DateTime? ReleasedAtUtc { get; set; }
    public CrewAssignmentStatus Status { get; set; }
    public string? StatusReason { get; set; }

    // Joined/enriched fields
    public string? CrewMemberName { get; set; }
    public string? CrewMemberCallsign { get; set; }

    // Computed
    public bool IsActive => Status == CrewAssignmentStatus.Active;
    /// <summary>
    /// A stored value set by the caller; unlike IsActive, it is not derived here.
    /// </summary>
    public double DurationMinutes { get; set; }
}
