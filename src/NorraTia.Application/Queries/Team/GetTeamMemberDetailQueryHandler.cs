/*
 * Loads one membership of the current tenant and turns it into a detail DTO, along with the roles
 * the plan role service offers for that organization's type. Inviter and supervisor names come
 * from separate lookups. Permissions are asked for under the effective role. Committee or recent
 * volunteer-hour lists are added only for club or museum organizations. Any exception, including a
 * missing tenant, is caught and returned as a failed result carrying its message, so callers check
 * IsSuccess instead of catching.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Team;

public class GetTeamMemberDetailQueryHandler : IQueryHandler<GetTeamMemberDetailQuery, GetTeamMemberDetailResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IPlanRoleService _planRoleService;

    public GetTeamMemberDetailQueryHandler(IApplicationDbContext context, IPlanRoleService planRoleService)
    {
        _context = context;
        _planRoleService = planRoleService;
    }

    public async Task<GetTeamMemberDetailResult> HandleAsync(GetTeamMemberDetailQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // A missing tenant throws here, and the catch below turns it into a failed result. The
            // OrganizationId filter in the next query means a membership ID from another
            // organization is reported as not found.
            var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");
            // Organization is dereferenced without a null check right after this query, and the
            // DTO reads many User fields, so both navigations are included here.
            var membership = await _context.OrganizationMemberships
                .Include(m => m.User)
                .Include(m => m.Organization)
                .FirstOrDefaultAsync(m => m.Id == query.MembershipId && m.OrganizationId == organizationId, cancellationToken);
            if (membership == null)
            {
                return new GetTeamMemberDetailResult { IsSuccess = false, ErrorMessage = "Team member not found" };
            }

            // The enum name drives the role list, the permissions and the "club"/"museum" branches
            // below. Those branches compare ignoring case, so an enum member named Club would
            // match "club".
            var organizationType = membership.Organization.Type.ToString();
            var availableRoles = _planRoleService.GetRolesForOrganizationType(organizationType).ToList();

            string? invitedByName = null;
            // InvitedById is compared against Users.Id, so it holds a user ID. If no such user
            // exists, the name stays null.
            if (membership.InvitedById.HasValue)
            {
                var inviter = await _context.Users
                    .FirstOrDefaultAsync(u => u.Id == membership.InvitedById.Value, cancellationToken);
                invitedByName = inviter?.DisplayName;
            }

            string? supervisorName = null;
            // SupervisorId is matched against a membership ID, not a user ID, so the lookup goes
            // through OrganizationMemberships with User included. Unlike the first query, this one
            // has no organization filter.
            if (membership.SupervisorId.HasValue)
            {
                var supervisor = await _context.OrganizationMemberships
                    .Include(m => m.User)
                    .FirstOrDefaultAsync(m => m.Id == membership.SupervisorId.Value, cancellationToken);
                supervisorName = supervisor?.User?.DisplayName;
            }

            // The effective role is PlanRole when set, otherwise the Role enum name. For example,
            // a null PlanRole with Role Owner gives "Owner". The same fallback feeds PlanRole and
            // RoleDisplayName in the DTO.
            var permissions = _planRoleService
                .GetPermissions(organizationType, membership.PlanRole ?? membership.Role.ToString())
                .ToList();

            // Status is "Inactive" whenever EndedAt has any value, past or future. IsOwner tests
            // only the Role enum, not PlanRole.
            var memberDetail = new TeamMemberDetailDto
            {
                Id = membership.Id,
                UserId = membership.UserId,
                DisplayName = membership.User?.DisplayName ?? "Unknown",
                Email = membership.User?.Email ?? "",
                ProfileImageUrl = membership.User?.ProfileImageUrl,
                FirstName = membership.User?.FirstName,
                LastName = membership.User?.LastName,
                Bio = membership.User?.Bio,
                Location = membership.User?.Location,
                Role = membership.Role.ToString(),
                PlanRole = membership.PlanRole ?? membership.Role.ToString(),
                RoleDisplayName = GetRoleDisplayName(availableRoles, membership.PlanRole ?? membership.Role.ToString()),
                Status = membership.EndedAt.HasValue ? "Inactive" : "Active",
                JoinedAt = membership.JoinedAt,
                LastActivityAt = membership.LastActivityAt,
                InvitedAt = membership.InvitedAt,
                InvitedByName = invitedByName,
                IsPrimary = membership.IsPrimary,
                CanManageBilling = membership.CanManageBilling,
                IsOwner = membership.Role == Domain.Enums.OrganizationRole.Owner,
                Notes = membership.Notes,
                Title = membership.Title,
                ParentalControlsEnabled = membership.ParentalControlsEnabled,
                CanViewFinancials = membership.CanViewFinancials,
                CanDeleteItems = membership.CanDeleteItems,
                OfficerTitle = membership.OfficerTitle,
                DuesStatus = membership.DuesStatus,
                DuesPaidThrough = membership.DuesPaidThrough,
                MembershipTier = membership.MembershipTier,
                EmployeeId = membership.EmployeeId,
                Department = membership.Department,
                DepartmentId = membership.DepartmentId,
                HireDate = membership.HireDate,
                SupervisorId = membership.SupervisorId,
                SupervisorName = supervisorName,
                IsVolunteer = membership.IsVolunteer,
                VolunteerStatus = membership.VolunteerStatus,
                VolunteerStartDate = membership.VolunteerStartDate,
                TotalVolunteerHours = membership.TotalVolunteerHours,
                BackgroundCheckStatus = membership.BackgroundCheckStatus,
                BackgroundCheckDate = membership.BackgroundCheckDate,
                AccessExpiresAt = membership.AccessExpiresAt,
                Permissions = permissions,
                LastLoginAt = membership.User?.LastLoginAt
            };

            // Committees is assigned only for club organizations; for other types this handler
            // leaves it unset.
            if (organizationType.Equals("club", StringComparison.OrdinalIgnoreCase))
            {
                memberDetail.Committees = await LoadCommitteesAsync(membership.Id, cancellationToken);
            }

            // Both conditions are needed: a museum member who is not a volunteer gets no hours
            // list.
            if (organizationType.Equals("museum", StringComparison.OrdinalIgnoreCase) && membership.IsVolunteer)
            {
                memberDetail.RecentVolunteerHours = await LoadRecentVolunteerHoursAsync(membership.Id, cancellationToken);
            }

            return new GetTeamMemberDetailResult
            {
                IsSuccess = true,
                Member = memberDetail,
                OrganizationType = organizationType,
                AvailableRoles = availableRoles
            };
        }
        catch (Exception ex)
        {
            // Cancellation also ends up here as a failed result, since OperationCanceledException
            // derives from Exception.
            return new GetTeamMemberDetailResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to load team member details: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Matches the role value ignoring case. When no available role matches, the raw role string is
    /// returned, so "Owner" missing from the plan's list displays as "Owner".
    /// </summary>
    private static string GetRoleDisplayName(List<PlanRoleInfo> roles, string planRole)
    {
        var role = roles.FirstOrDefault(r => r.Value.Equals(planRole, StringComparison.OrdinalIgnoreCase));
        return role?.DisplayName ?? planRole;
    }

    /// <summary>
    /// Lists current committee seats only, meaning rows that are neither soft-deleted nor marked as
    /// left. The projection to the DTO runs inside the query.
    /// </summary>
    private async Task<List<CommitteeMembershipDto>> LoadCommitteesAsync(Guid membershipId, CancellationToken cancellationToken)
    {
        return await _context.CommitteeMemberships
            .Include(cm => cm.Committee)
            .Where(cm => cm.MembershipId == membershipId && cm.DeletedAt == null && cm.LeftAt == null)
            .Select(cm => new CommitteeMembershipDto
            {
                CommitteeId = cm.CommitteeId,
                CommitteeName = cm.Committee.Name,
                Role = cm.Role,
                JoinedAt = cm.JoinedAt
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns at most the ten latest non-deleted shifts, newest ShiftDate first, or fewer when
    /// fewer exist. The order among shifts with the same date is not fixed.
    /// </summary>
    private async Task<List<VolunteerHoursSummaryDto>> LoadRecentVolunteerHoursAsync(Guid membershipId, CancellationToken cancellationToken)
    {
        return await _context.VolunteerHours
            .Where(vh => vh.MembershipId == membershipId && vh.DeletedAt == null)
            .OrderByDescending(vh => vh.ShiftDate)
            .Take(10)
            .Select(vh => new VolunteerHoursSummaryDto
            {
                ShiftDate = vh.ShiftDate,
                HoursWorked = vh.HoursWorked,
                ActivityType = vh.ActivityType,
                ApprovalStatus = vh.ApprovalStatus
            })
            .ToListAsync(cancellationToken);
    }
}
