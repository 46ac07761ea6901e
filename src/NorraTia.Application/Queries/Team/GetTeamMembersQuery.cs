/*
 * Defines the team-list query and its result. The query carries filter, paging and sort options.
 * The result carries one page of TeamMemberDto rows, a total count, the organization type, the
 * plan's available roles and aggregate statistics. These types only hold data; TotalPages is the
 * one computed member.
 */
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Team;

/// <summary>
/// The nullable filters have no default. IncludeInactive defaults to false, paging defaults to page
/// 1 of 50 rows, and sorting defaults to "Name" ascending.
/// </summary>
public class GetTeamMembersQuery : IQuery<GetTeamMembersResult>
{
    public string? PlanRole { get; set; }
    public string? Status { get; set; }
    public string? SearchTerm { get; set; }
    public Guid? DepartmentId { get; set; }
    public bool? IsVolunteer { get; set; }
    public string? DuesStatus { get; set; }
    public bool? OfficersOnly { get; set; }
    public bool IncludeInactive { get; set; } = false;
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    /// <summary>
    /// SortBy is a free string, so which names are accepted is decided by whoever reads this query.
    /// </summary>
    public string SortBy { get; set; } = "Name";
    public bool SortDescending { get; set; } = false;
}

public class GetTeamMembersResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public List<TeamMemberDto> Members { get; set; } = new();
    public int TotalCount { get; set; }
    /// <summary>
    /// Page and PageSize echo the paging that was used. PageSize defaults to 0 here, so it has to
    /// be set before TotalPages is read.
    /// </summary>
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up so a partial last page still counts. For example, TotalCount 101 with PageSize 50
    /// gives Ceiling(2.02) = 3, and TotalCount 0 gives 0.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalCount / PageSize);
    public string OrganizationType { get; set; } = string.Empty;
    public List<PlanRoleInfo> AvailableRoles { get; set; } = new();
    public TeamMemberStats Stats { get; set; } = new();
}

/// <summary>
/// One list row per membership. The blank-line groups hold access flags, officer and dues data,
/// employee data, and volunteer data, all flattened into a single shape.
/// </summary>
public class TeamMemberDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? ProfileImageUrl { get; set; }
    public string Role { get; set; } = string.Empty;
    public string PlanRole { get; set; } = string.Empty;
    public string RoleDisplayName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime JoinedAt { get; set; }
    public DateTime? LastActivityAt { get; set; }
    public bool IsPrimary { get; set; }
    public bool CanManageBilling { get; set; }
    public bool IsOwner { get; set; }

    public bool ParentalControlsEnabled { get; set; }
    public bool CanViewFinancials { get; set; }
    public bool CanDeleteItems { get; set; }

    public string? OfficerTitle { get; set; }
    public string? DuesStatus { get; set; }
    public DateTime? DuesPaidThrough { get; set; }
    public string? MembershipTier { get; set; }

    public string? EmployeeId { get; set; }
    public string? Department { get; set; }
    public Guid? DepartmentId { get; set; }

    public bool IsVolunteer { get; set; }
    public string? VolunteerStatus { get; set; }
    public decimal TotalVolunteerHours { get; set; }
    public string? BackgroundCheckStatus { get; set; }
    public DateTime? AccessExpiresAt { get; set; }
}

/// <summary>
/// Aggregate counts that accompany the page. TotalVolunteerHours is a decimal so fractional hours
/// are kept.
/// </summary>
public class TeamMemberStats
{
    public int TotalMembers { get; set; }
    public int ActiveMembers { get; set; }
    public int PendingInvitations { get; set; }

    public int OfficerCount { get; set; }
    public int DuesPaidCount { get; set; }
    public int DuesUnpaidCount { get; set; }

    public int StaffCount { get; set; }
    public int VolunteerCount { get; set; }
    public decimal TotalVolunteerHours { get; set; }
}
