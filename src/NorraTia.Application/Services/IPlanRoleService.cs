/*
 * Handles roles for an organization type given as a string: it lists and validates plan roles,
 * gives a default, converts between plan role strings and OrganizationRole, and returns a role's
 * permissions.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

public interface IPlanRoleService
{
    IEnumerable<PlanRoleInfo> GetRolesForOrganizationType(string organizationType);

    bool IsValidRole(string organizationType, string role);

    string GetDefaultRole(string organizationType);

    string MapToPlanRole(string organizationType, OrganizationRole genericRole);

    OrganizationRole MapToGenericRole(string organizationType, string planRole);

    IEnumerable<string> GetPermissions(string organizationType, string planRole);
}
