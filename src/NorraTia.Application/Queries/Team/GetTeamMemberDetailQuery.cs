/*
 * Declares the request and response shapes for reading one team member's detail. The query carries
 * only a membership id. The result wraps a success flag, an optional error message, the member
 * detail, and the organization's assignable roles and type for context. The detail type extends
 * the base team member type with profile, employment, volunteer, permission, committee, hour and
 * activity data.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Team;

/// <summary>
/// Query to get detailed information about a specific team member.
/// </summary>
public class GetTeamMemberDetailQuery : IQuery<GetTeamMemberDetailResult>
{
    /// <summary>
    /// Identifies the membership to read, not the user, so one person in several organizations has
    /// a separate id for each.
    /// </summary>
    public Guid MembershipId { get; set; }
}

/// <summary>
/// Result of getting team member detail.
/// </summary>
public class GetTeamMemberDetailResult
{
    /// <summary>
    /// Nothing in this type ties Member to IsSuccess, so a reader should check both before using
    /// the detail.
    /// </summary>
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public TeamMemberDetailDto? Member { get; set; }

    /// <summary>
    /// Available roles for this organization type
    /// </summary>
    public List<PlanRoleInfo> AvailableRoles { get; set; } = [];

    /// <summary>
    /// Organization type for context
    /// </summary>
    public string OrganizationType { get; set; } = string.Empty;
}

/// <summary>
/// Inherits every field of TeamMemberDto, so this type is a strict superset of the list view. The
/// list properties start empty rather than null.
/// </summary>
public class TeamMemberDetailDto : TeamMemberDto
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Phone { get; set; }
    public string? Bio { get; set; }
    public string? Location { get; set; }
    public DateTime? InvitedAt { get; set; }
    public string? InvitedByName { get; set; }
    public string? Notes { get; set; }

    // Employee-specific fields
    public string? Title { get; set; }
    public DateTime? HireDate { get; set; }
    public string? SupervisorName { get; set; }
    public Guid? SupervisorId { get; set; }

    // Volunteer-specific fields
    public DateTime? VolunteerStartDate { get; set; }
    public DateTime? BackgroundCheckDate { get; set; }

    // Permissions
    public List<string> Permissions { get; set; } = [];

    // Committee memberships
    public List<CommitteeMembershipDto> Committees { get; set; } = [];

    // Recent volunteer hours
    public List<VolunteerHoursSummaryDto> RecentVolunteerHours { get; set; } = [];

    // Activity metrics
    public int ItemsCreated { get; set; }
    public int PhotosUploaded { get; set; }
    public DateTime? LastLoginAt { get; set; }
}

/// <summary>
/// One committee seat held by the member; Role is the member's role within that committee, kept as
/// free text.
/// </summary>
public class CommitteeMembershipDto
{
    public Guid CommitteeId { get; set; }
    public string CommitteeName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public DateTime JoinedAt { get; set; }
}

/// <summary>
/// Compact view of one logged shift; ApprovalStatus is a plain string, so its values are not
/// checked here.
/// </summary>
public class VolunteerHoursSummaryDto
{
    /// <summary>
    /// DateOnly holds the shift's calendar day with no time of day, so time zones do not move it.
    /// </summary>
    public DateOnly ShiftDate { get; set; }
    public decimal HoursWorked { get; set; }
    public string ApprovalStatus { get; set; } = string.Empty;
    public string? ActivityType { get; set; }
}
