/*
 * Describes a crew member with a callsign, qualified roles and territories as plain strings, a
 * seniority date and a status. It also holds optional links to a throttle, an active assignment
 * and a user.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.DTOs.Crew;

public class CrewMemberDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string PublicId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
    public string Callsign { get; set; } = string.Empty;

    /// <summary>
    /// Roles are kept as strings here, while CrewAssignmentDto uses the CrewRole enum.
    /// </summary>
    public List<string> QualifiedRoles { get; set; } = new();
    public List<string> QualifiedTerritories { get; set; } = new();

    public DateTime? SeniorityDate { get; set; }
    /// <summary>
    /// Only CrewStatus.Available makes IsAvailableForAssignment true.
    /// </summary>
    public CrewStatus Status { get; set; }

    public Guid? ConnectedThrottleId { get; set; }
    public Guid? ActiveAssignmentId { get; set; }
    public Guid? UserId { get; set; }
    public string? Notes { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Computed
    public bool IsAvailableForAssignment => Status == CrewStatus.Available;
}
