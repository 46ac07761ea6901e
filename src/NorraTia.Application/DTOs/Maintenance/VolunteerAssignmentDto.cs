/*
 * Describes volunteer work on maintenance records at three levels: single assignments, one
 * volunteer's history that holds those assignments, and a summary listing top volunteers. Every
 * list starts empty, and all totals are plain stored values.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.Maintenance;

public class VolunteerAssignmentDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid MaintenanceRecordId { get; set; }
    public Guid MembershipId { get; set; }
    public string VolunteerName { get; set; } = string.Empty;
    public DateTime AssignedDate { get; set; }
    /// <summary>
    /// HoursWorked is nullable, so an assignment with no hours logged stays distinct from one
    /// logged at zero.
    /// </summary>
    public decimal? HoursWorked { get; set; }
    public string Role { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public class VolunteerMaintenanceHistoryDto
{
    public Guid MembershipId { get; set; }
    public string VolunteerName { get; set; } = string.Empty;
    /// <summary>
    /// Nothing here recomputes these totals from Assignments, so they can disagree if only one side
    /// is changed.
    /// </summary>
    public decimal TotalHoursWorked { get; set; }
    public int TotalAssignments { get; set; }
    public int CompletedAssignments { get; set; }
    public int ActiveAssignments { get; set; }
    public List<VolunteerAssignmentDto> Assignments { get; set; } = new();
}

public class VolunteerMaintenanceSummaryDto
{
    /// <summary>
    /// The summary totals are stored values and are not derived from TopVolunteers.
    /// </summary>
    public decimal TotalHoursWorked { get; set; }
    public int TotalActiveAssignments { get; set; }
    public int TotalCompletedAssignments { get; set; }
    public int TotalVolunteers { get; set; }
    public List<TopVolunteerDto> TopVolunteers { get; set; } = new();
}

/// <summary>
/// Holds a smaller set of the history fields, without the assignment list.
/// </summary>
public class TopVolunteerDto
{
    public Guid MembershipId { get; set; }
    public string VolunteerName { get; set; } = string.Empty;
    public decimal TotalHoursWorked { get; set; }
    public int CompletedAssignments { get; set; }
}
