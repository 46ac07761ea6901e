/*
 * Lists the memberships of the current tenant's organization with each member's display name and
 * email. Rows are sorted by role and then by display name. The database query projects into an
 * anonymous type and marks the caller's own membership. After materialization, a second in-memory
 * pass converts the domain role to the member role used by the DTO. A missing tenant throws before
 * any query runs.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Organizations;

/// <summary>
/// Query for organization members.
/// </summary>
public class GetOrganizationMembersQuery : IQuery<List<OrganizationMemberDto>>
{
}

/// <summary>
/// Handler for organization members query.
/// </summary>
public class GetOrganizationMembersQueryHandler : IQueryHandler<GetOrganizationMembersQuery, List<OrganizationMemberDto>>
{
    private readonly NorraTia.Application.Common.IApplicationDbContext _context;

    public GetOrganizationMembersQueryHandler(NorraTia.Application.Common.IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<OrganizationMemberDto>> HandleAsync(
        GetOrganizationMembersQuery query,
        CancellationToken cancellationToken)
    {
        if (_context.CurrentTenantId == null)
        {
            throw new InvalidOperationException("No organization context");
        }

        var organizationId = _context.CurrentTenantId.Value;
        // This is read once before the query. The projection compares each membership's UserId
        // with it to set IsCurrentUser.
        var currentUserId = _context.CurrentUserId;

        // Ordering by Role sorts on the OrganizationRole enum's underlying value, not its name, so
        // the declared order of the enum sets the grouping.
        var members = await _context.OrganizationMemberships
            .Include(m => m.User)
            .Where(m => m.OrganizationId == organizationId)
            .OrderBy(m => m.Role)
            .ThenBy(m => m.User.DisplayName)
            .Select(m => new
            {
                m.Id,
                m.UserId,
                Name = m.User.DisplayName,
                Email = m.User.Email,
                m.Role,
                m.Status,
                m.JoinedAt,
                InvitedAt = m.CreatedAt,
                IsCurrentUser = (m.UserId == currentUserId)
            })
            .ToListAsync(cancellationToken);

        // Only Role is transformed here; every other field is copied unchanged from the projected
        // row.
        return members.Select(m => new OrganizationMemberDto
        {
            Id = m.Id,
            UserId = m.UserId,
            Name = m.Name,
            Email = m.Email,
            Role = MapOrganizationRoleToMemberRole(m.Role),
            Status = m.Status,
            JoinedAt = m.JoinedAt,
            InvitedAt = m.InvitedAt,
            IsCurrentUser = m.IsCurrentUser
        }).ToList();
    }

    /// <summary>
    /// Admin and Manager keep their level. Viewer, Driver, None and any other value all become
    /// Viewer, so a Driver member is shown as a Viewer.
    /// </summary>
    private static MemberRole MapOrganizationRoleToMemberRole(OrganizationRole role)
    {
        return role switch
        {
            OrganizationRole.Admin => MemberRole.Admin,
            OrganizationRole.Manager => MemberRole.Manager,
            OrganizationRole.Viewer => MemberRole.Viewer,
            OrganizationRole.Driver => MemberRole.Viewer,
            OrganizationRole.None => MemberRole.Viewer,
            _ => MemberRole.Viewer,
        };
    }

}

/// <summary>
/// Organization member DTO.
/// </summary>
public class OrganizationMemberDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public MemberRole Role { get; set; }
    public MemberStatus Status { get; set; }
    public DateTime JoinedAt { get; set; }
    public DateTime InvitedAt { get; set; }
    public bool IsCurrentUser { get; set; }
}
