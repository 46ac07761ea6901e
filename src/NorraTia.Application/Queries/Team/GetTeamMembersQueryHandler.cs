/*
 * Returns one page of an organization's memberships as team member DTOs, along with role options
 * and organization-wide stats. HandleAsync takes the tenant id from the database context and loads
 * the organization to get its type name. It then narrows the membership query by each supplied
 * filter, counts the matches, sorts and pages them, and maps each row using the role list from
 * IPlanRoleService. The type name decides both that role list and which extra stats
 * CalculateStatsAsync fills in. Any exception inside HandleAsync becomes a failed result with a
 * message instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Team;

/// <summary>
/// Handler for GetTeamMembersQuery.
/// </summary>
public class GetTeamMembersQueryHandler : IQueryHandler<GetTeamMembersQuery, GetTeamMembersResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IPlanRoleService _planRoleService;

    public GetTeamMembersQueryHandler(IApplicationDbContext context, IPlanRoleService planRoleService)
    {
        _context = context;
        _planRoleService = planRoleService;
    }

    /// <summary>
    /// The catch takes every Exception, so the method returns a failed result rather than throwing,
    /// even when cancellation raises an OperationCanceledException.
    /// </summary>
    public async Task<GetTeamMembersResult> HandleAsync(GetTeamMembersQuery query, CancellationToken cancellationToken)
    {
        try
        {
            var organizationId = _context.CurrentTenantId;
            
            // A null tenant throws here only to be caught below, so the caller sees IsSuccess
            // false with the message "Failed to load team members: No organization context".
            if (organizationId == null)
            {
                throw new InvalidOperationException("No organization context");
            }

            // Get organization and type
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken)
                ?? throw new InvalidOperationException("Organization not found");

            // The enum name is passed on as a string. CalculateStatsAsync lowercases it, so
            // matching there ignores case, while IPlanRoleService receives it unchanged.
            var organizationType = organization.Type.ToString();

            // Build query
            var membersQuery = _context.OrganizationMemberships
                .Include(m => m.User)
                .Where(m => m.OrganizationId == organizationId);

            // Apply filters
            if (!query.IncludeInactive)
            {
                // By default only live memberships are shown, meaning neither soft-deleted nor
                // ended. Setting IncludeInactive keeps both kinds.
                membersQuery = membersQuery.Where(m => m.DeletedAt == null && m.EndedAt == null);
            }

            if (!string.IsNullOrEmpty(query.PlanRole))
            {
                // This matches the stored PlanRole exactly. Rows whose PlanRole is null never
                // match, even though the DTO shows them under their Role name.
                membersQuery = membersQuery.Where(m => m.PlanRole == query.PlanRole);
            }

            // Any value other than exactly Active or Inactive matches no row, which gives an empty
            // page and a TotalCount of zero.
            if (!string.IsNullOrEmpty(query.Status))
            {
                // Same Active/Inactive reading as the Status shown on each row below.
                membersQuery = membersQuery.Where(m => (m.EndedAt.HasValue ? "Inactive" : "Active") == query.Status);
            }

            if (!string.IsNullOrEmpty(query.SearchTerm))
            {
                // Both sides are lowercased so the search ignores case; for example, "ANN" matches
                // a display name of "Joanne".
                var searchLower = query.SearchTerm.ToLower();
                membersQuery = membersQuery.Where(m =>
                    m.User.DisplayName.ToLower().Contains(searchLower) ||
                    m.User.Email!.ToLower().Contains(searchLower));
            }

            // A null DepartmentId or IsVolunteer leaves the list unfiltered. It does not select
            // members without a department or members who are not volunteers.
            if (query.DepartmentId != null)
            {
                membersQuery = membersQuery.Where(m => m.DepartmentId == query.DepartmentId);
            }

            if (query.IsVolunteer != null)
            {
                membersQuery = membersQuery.Where(m => m.IsVolunteer == query.IsVolunteer.Value);
            }

            if (!string.IsNullOrEmpty(query.DuesStatus))
            {
                membersQuery = membersQuery.Where(m => m.DuesStatus == query.DuesStatus);
            }

            // A null OfficersOnly is treated like false, so the officer filter applies only when
            // it is explicitly true.
            if (query.OfficersOnly == true)
            {
                membersQuery = membersQuery.Where(m => m.OfficerTitle != null);
            }

            // Get total count before pagination
            var totalCount = await membersQuery.CountAsync(cancellationToken);

            // Apply sorting
            membersQuery = query.SortBy?.ToLowerInvariant() switch
            {
                "email" => query.SortDescending
                    ? membersQuery.OrderByDescending(m => m.User.Email)
                    : membersQuery.OrderBy(m => m.User.Email),
                "joinedat" => query.SortDescending
                    ? membersQuery.OrderByDescending(m => m.JoinedAt)
                    : membersQuery.OrderBy(m => m.JoinedAt),
                "role" => query.SortDescending
                    ? membersQuery.OrderByDescending(m => m.PlanRole)
                    : membersQuery.OrderBy(m => m.PlanRole),
                "lastactivity" => query.SortDescending
                    ? membersQuery.OrderByDescending(m => m.LastActivityAt)
                    : membersQuery.OrderBy(m => m.LastActivityAt),
                _ => query.SortDescending
                    ? membersQuery.OrderByDescending(m => m.User.DisplayName)
                    : membersQuery.OrderBy(m => m.User.DisplayName)
            };

            // Apply pagination
            var members = await membersQuery
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
                .ToListAsync(cancellationToken);

            // Convert to DTOs
            var availableRoles = _planRoleService.GetRolesForOrganizationType(organizationType).ToList();

            // Mapping runs in memory on the page already fetched. Members without a PlanRole show
            // their Role enum name, and the display-name lookup uses that same fallback value.
            // Status follows the same EndedAt rule as the Status filter.
            var memberDtos = members.Select(m => new TeamMemberDto
            {
                Id = m.Id,
                UserId = m.UserId,
                DisplayName = m.User?.DisplayName ?? "Unknown",
                Email = m.User?.Email ?? "",
                ProfileImageUrl = m.User?.ProfileImageUrl,
                Role = m.Role.ToString(),
                PlanRole = m.PlanRole ?? m.Role.ToString(),
                RoleDisplayName = GetRoleDisplayName(availableRoles, m.PlanRole ?? m.Role.ToString()),
                Status = m.EndedAt.HasValue ? "Inactive" : "Active",
                JoinedAt = m.JoinedAt,
                LastActivityAt = m.LastActivityAt,
                IsPrimary = m.IsPrimary,
                CanManageBilling = m.CanManageBilling,
                IsOwner = m.Role == OrganizationRole.Owner,
                
                // Club fields
                ParentalControlsEnabled = m.ParentalControlsEnabled,
                OfficerTitle = m.OfficerTitle,
                DuesStatus = m.DuesStatus,
                DuesPaidThrough = m.DuesPaidThrough,
                MembershipTier = m.MembershipTier,
                
                // Museum fields
                EmployeeId = m.EmployeeId,
                Department = m.Department,
                DepartmentId = m.DepartmentId,
                IsVolunteer = m.IsVolunteer,
                VolunteerStatus = m.VolunteerStatus,
                TotalVolunteerHours = m.TotalVolunteerHours,
                CanViewFinancials = m.CanViewFinancials,
                CanDeleteItems = m.CanDeleteItems,
                BackgroundCheckStatus = m.BackgroundCheckStatus,
                AccessExpiresAt = m.AccessExpiresAt
            }).ToList();

            // Calculate stats
            var stats = await CalculateStatsAsync(organizationId.Value, organizationType, cancellationToken);

            // Page and PageSize are echoed back. The query skipped (Page - 1) * PageSize rows, so
            // page 3 with size 20 skipped 40 rows and took up to 20. A null or unrecognised SortBy
            // falls back to sorting by DisplayName. Stats ignore every filter above.
            return new GetTeamMembersResult
            {
                IsSuccess = true,
                Members = memberDtos,
                TotalCount = totalCount,
                Page = query.Page,
                PageSize = query.PageSize,
                OrganizationType = organizationType,
                AvailableRoles = availableRoles,
                Stats = stats
            };
        }
        catch (Exception ex)
        {
            // Only the message reaches the caller; Members and every other field keep their
            // defaults.
            return new GetTeamMembersResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to load team members: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Matching ignores case, so "admin" finds a role whose Value is "Admin". When nothing matches,
    /// the raw plan role string is shown.
    /// </summary>
    private static string GetRoleDisplayName(List<PlanRoleInfo> roles, string planRole)
    {
        var role = roles.FirstOrDefault(r => r.Value.Equals(planRole, StringComparison.OrdinalIgnoreCase));
        return role?.DisplayName ?? planRole;
    }

    /// <summary>
    /// Counts cover the whole organization regardless of the page or filters. They run over all
    /// non-deleted memberships loaded into memory, so ended members count in TotalMembers but not
    /// in ActiveMembers.
    /// </summary>
    private async Task<TeamMemberStats> CalculateStatsAsync(
        Guid organizationId, 
        string organizationType, 
        CancellationToken cancellationToken)
    {
        var stats = new TeamMemberStats();

        var memberships = await _context.OrganizationMemberships
            .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null)
            .ToListAsync(cancellationToken);

        stats.TotalMembers = memberships.Count;
        // ActiveMembers are those with no EndedAt. The invitation count that follows includes only
        // invitations that are not accepted, declined or revoked and whose expiry is still in the
        // future.
        stats.ActiveMembers = memberships.Count(m => m.EndedAt == null);

        // Count pending invitations
        stats.PendingInvitations = await _context.OrganizationInvitations
            .CountAsync(i => i.OrganizationId == organizationId 
                && i.IsAccepted == false 
                && i.IsDeclined == false 
                && i.IsRevoked == false
                && i.ExpiresAt > DateTime.UtcNow, cancellationToken);

        // Type-specific stats
        switch (organizationType.ToLowerInvariant())
        {
            // For clubs, OfficerCount needs a non-empty title. A dues status other than Paid,
            // Exempt, Unpaid or Grace, including null, counts in neither dues total.
            case "club":
                stats.OfficerCount = memberships.Count(m => !string.IsNullOrEmpty(m.OfficerTitle));
                stats.DuesPaidCount = memberships.Count(m => m.DuesStatus == "Paid" || m.DuesStatus == "Exempt");
                stats.DuesUnpaidCount = memberships.Count(m => m.DuesStatus == "Unpaid" || m.DuesStatus == "Grace");
                break;

            // For museums, StaffCount plus VolunteerCount always equals TotalMembers, and hours
            // are summed over volunteers only.
            case "museum":
                stats.StaffCount = memberships.Count(m => !m.IsVolunteer);
                stats.VolunteerCount = memberships.Count(m => m.IsVolunteer);
                stats.TotalVolunteerHours = memberships.Where(m => m.IsVolunteer).Sum(m => m.TotalVolunteerHours);
                break;
        }

        // For any other type name, the type-specific counts keep their default values.
        return stats;
    }
}
