using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Team;

/// <summary>
/// Query to get available roles for an organization based on its type.
/// Returns the list of roles that can be assigned to team members.
/// </summary>
public class GetAvailableRolesQuery : IQuery<GetAvailableRolesResult>
{
    /// <summary>
    /// Organization ID. If not provided, uses the current tenant.
    /// </summary>
    public Guid? OrganizationId { get; set; }
}

/// <summary>
/// Result of getting available roles.
/// </summary>
public class GetAvailableRolesResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// List of available roles with display names and descriptions.
    /// </summary>
    public List<PlanRoleInfo> Roles { get; set; } = [];

    /// <summary>
    /// The organization type (MuseumLibrary, Railroad, etc.)
    /// </summary>
    public string OrganizationType { get; set; } = string.Empty;

    /// <summary>
    /// The default role for new members.
    /// </summary>
    public string DefaultRole { get; set; } = string.Empty;
}

public class GetAvailableRolesQueryHandler : IQueryHandler<GetAvailableRolesQuery, GetAvailableRolesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IPlanRoleService _planRoleService;

    public GetAvailableRolesQueryHandler(
        IApplicationDbContext context,
        IPlanRoleService planRoleService)
    {
        _context = context;
        _planRoleService = planRoleService;
    }

    /// <summary>
    /// Every failure, including a missing organisation context, an unknown organisation and
    /// cancellation, is caught and returned as IsSuccess = false with the exception message.
    /// Nothing propagates to the caller.
    /// </summary>
    public async Task<GetAvailableRolesResult> HandleAsync(GetAvailableRolesQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // An explicit OrganizationId takes precedence over the current tenant. When neither is
            // set, the handler throws, and that lands in the failure result below.
            var organizationId = query.OrganizationId ?? _context.CurrentTenantId
                ?? throw new InvalidOperationException("No organization context");

            // Get the organization to find its type
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken)
                ?? throw new InvalidOperationException("Organization not found");

            // Get roles available for this organization type
            var roles = _planRoleService.GetRolesForOrganizationType(organization.Type.ToString()).ToList();
            // Both lookups use the enum member's name as the key, so renaming an organisation type
            // member changes which roles and default role are returned.
            var defaultRole = _planRoleService.GetDefaultRole(organization.Type.ToString());

            return new GetAvailableRolesResult
            {
                IsSuccess = true,
                OrganizationType = organization.Type.ToString(),
                Roles = roles,
                DefaultRole = defaultRole
            };
        }
        catch (Exception ex)
        {
            return new GetAvailableRolesResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to get available roles: {ex.Message}"
            };
        }
    }
}
