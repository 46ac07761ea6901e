using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

/// <summary>
/// Represents a role option with display information.
/// </summary>
public class PlanRoleInfo
{
    /// <summary>
    /// The role value (e.g., "Owner", "Member").
    /// </summary>
    public string Value { get; init; } = string.Empty;

    /// <summary>
    /// Display name (e.g., "Owner", "Member").
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Description of what the role can do.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Whether this role is an officer/leadership position (club-specific).
    /// </summary>
    public bool IsOfficer { get; init; }

    /// <summary>
    /// Whether this role is a volunteer position (museum-specific).
    /// </summary>
    public bool IsVolunteer { get; init; }

    /// <summary>
    /// Sort order for display.
    /// </summary>
    public int SortOrder { get; init; }
}

/// <summary>
/// Service for managing organization-type-specific roles.
/// </summary>
public class PlanRoleService : IPlanRoleService
{
    /// <summary>
    /// Gets available roles for an organization type.
    /// </summary>
    /// <param name="organizationType">The organization type.</param>
    /// <returns>List of available roles with display information.</returns>
    public IEnumerable<PlanRoleInfo> GetRolesForOrganizationType(string organizationType)
    {
        // The type is matched ignoring case, so "Club" and "CLUB" both give the club roles. Null
        // or any other value gives the personal roles.
        return organizationType?.ToLowerInvariant() switch
        {
            "personal" => GetPersonalRoles(),
            "family" => GetFamilyRoles(),
            "club" => GetClubRoles(),
            "museum" => GetMuseumRoles(),
            "enterprise" => GetEnterpriseRoles(),
            _ => GetPersonalRoles()
        };
    }

    /// <summary>
    /// Checks if a role is valid for an organization type.
    /// </summary>
    /// <param name="organizationType">The organization type.</param>
    /// <param name="role">The role to validate.</param>
    /// <returns>True if the role is valid for the organization type.</returns>
    public bool IsValidRole(string organizationType, string role)
    {
        // An unrecognised or null organization type validates against the personal list, so only
        // "Owner" is accepted.
        var availableRoles = GetRolesForOrganizationType(organizationType);
        // Role matching here ignores case, as in MapToGenericRole and GetPermissions, which first
        // turn the role into its listed spelling. So "adult" passes for family and maps as "Adult".
        return availableRoles.Any(r => r.Value.Equals(role, StringComparison.OrdinalIgnoreCase));
    }

    private string ToListedRole(string organizationType, string role) =>
        GetRolesForOrganizationType(organizationType)
            .FirstOrDefault(r => r.Value.Equals(role, StringComparison.OrdinalIgnoreCase))?.Value ?? role;

    /// <summary>
    /// Gets the default role for a new member of an organization type.
    /// </summary>
    /// <param name="organizationType">The organization type.</param>
    /// <returns>The default role value.</returns>
    public string GetDefaultRole(string organizationType)
    {
        // A null or unknown type gives "Member", while each known type gives a role that appears
        // in its own list.
        return organizationType?.ToLowerInvariant() switch
        {
            "personal" => "Owner",
            "family" => "Adult",
            "club" => "Member",
            "museum" => "Staff",
            "enterprise" => "Editor",
            _ => "Member"
        };
    }

    /// <summary>
    /// Maps a generic organization role to the role used by an organization type.
    /// </summary>
    /// <param name="organizationType">The organization type name.</param>
    /// <param name="genericRole">The generic role to map.</param>
    /// <returns>The mapped role value for this organization type.</returns>
    public string MapToPlanRole(string organizationType, NorraTia.Domain.Enums.OrganizationRole genericRole)
    {
        // Map generic roles to organization-type-specific roles
        return organizationType?.ToLowerInvariant() switch
        {
            "personal" => genericRole switch
            {
                NorraTia.Domain.Enums.OrganizationRole.Owner => "Owner",
                _ => "Owner" // Only one role for personal
            },
            "family" => genericRole switch
            {
                NorraTia.Domain.Enums.OrganizationRole.Owner => "Owner",
                NorraTia.Domain.Enums.OrganizationRole.Admin => "Adult",
                NorraTia.Domain.Enums.OrganizationRole.Editor => "Adult",
                NorraTia.Domain.Enums.OrganizationRole.Viewer => "Child",
                _ => "Adult"
            },
            "club" => genericRole switch
            {
                NorraTia.Domain.Enums.OrganizationRole.Owner => "President",
                NorraTia.Domain.Enums.OrganizationRole.Admin => "Admin",
                NorraTia.Domain.Enums.OrganizationRole.Editor => "Member",
                NorraTia.Domain.Enums.OrganizationRole.Viewer => "Guest",
                _ => "Member"
            },
            "museum" => genericRole switch
            {
                NorraTia.Domain.Enums.OrganizationRole.Owner => "Director",
                NorraTia.Domain.Enums.OrganizationRole.Admin => "Curator",
                NorraTia.Domain.Enums.OrganizationRole.Editor => "Staff",
                NorraTia.Domain.Enums.OrganizationRole.Viewer => "Volunteer",
                _ => "Staff"
            },
            "enterprise" => genericRole switch
            {
                NorraTia.Domain.Enums.OrganizationRole.Owner => "Owner",
                NorraTia.Domain.Enums.OrganizationRole.Admin => "Admin",
                NorraTia.Domain.Enums.OrganizationRole.Editor => "Editor",
                NorraTia.Domain.Enums.OrganizationRole.Viewer => "Viewer",
                _ => "Editor"
            },
            _ => genericRole.ToString()
        };
    }

    /// <summary>
    /// Maps an organization-type-specific role to the generic organization role.
    /// </summary>
    /// <param name="organizationType">The organization type name.</param>
    /// <param name="planRole">The organization-specific role string.</param>
    /// <returns>The corresponding generic organization role.</returns>
    public NorraTia.Domain.Enums.OrganizationRole MapToGenericRole(string organizationType, string planRole)
    {
        // The role is first turned into its listed spelling, ignoring case, so family "adult"
        // becomes Admin like "Adult"; an unknown value falls to each type's default arm (Editor for
        // family, club, museum and enterprise). Personal ignores the role entirely and is always
        // Owner. For an unrecognised or null type, the role is parsed as an OrganizationRole name
        // ignoring case, and Editor is used if parsing fails.
        planRole = ToListedRole(organizationType, planRole);
        return organizationType?.ToLowerInvariant() switch
        {
            "personal" => NorraTia.Domain.Enums.OrganizationRole.Owner,
            "family" => planRole switch
            {
                "Owner" => NorraTia.Domain.Enums.OrganizationRole.Owner,
                "Adult" => NorraTia.Domain.Enums.OrganizationRole.Admin,
                "Child" => NorraTia.Domain.Enums.OrganizationRole.Viewer,
                _ => NorraTia.Domain.Enums.OrganizationRole.Editor
            },
            "club" => planRole switch
            {
                "President" => NorraTia.Domain.Enums.OrganizationRole.Owner,
                "VicePresident" => NorraTia.Domain.Enums.OrganizationRole.Owner,
                "Secretary" or "Treasurer" or "Admin" => NorraTia.Domain.Enums.OrganizationRole.Admin,
                "Moderator" or "Member" => NorraTia.Domain.Enums.OrganizationRole.Editor,
                "Guest" => NorraTia.Domain.Enums.OrganizationRole.Viewer,
                _ => NorraTia.Domain.Enums.OrganizationRole.Editor
            },
            "museum" => planRole switch
            {
                "Director" => NorraTia.Domain.Enums.OrganizationRole.Owner,
                "Curator" or "Registrar" or "VolunteerCoordinator" => NorraTia.Domain.Enums.OrganizationRole.Admin,
                "Educator" or "Archivist" or "Staff" => NorraTia.Domain.Enums.OrganizationRole.Editor,
                "Volunteer" or "Docent" or "Intern" => NorraTia.Domain.Enums.OrganizationRole.Viewer,
                _ => NorraTia.Domain.Enums.OrganizationRole.Editor
            },
            "enterprise" => planRole switch
            {
                "Owner" => NorraTia.Domain.Enums.OrganizationRole.Owner,
                "Admin" => NorraTia.Domain.Enums.OrganizationRole.Admin,
                "Editor" => NorraTia.Domain.Enums.OrganizationRole.Editor,
                "Viewer" => NorraTia.Domain.Enums.OrganizationRole.Viewer,
                _ => NorraTia.Domain.Enums.OrganizationRole.Editor
            },
            _ => Enum.TryParse<NorraTia.Domain.Enums.OrganizationRole>(planRole, true, out var role)
                ? role
                : NorraTia.Domain.Enums.OrganizationRole.Editor
        };
    }

    /// <summary>
    /// Gets permissions that a role has based on organization type.
    /// </summary>
    /// <param name="organizationType">The organization type.</param>
    /// <param name="planRole">The role.</param>
    /// <returns>List of permission strings.</returns>
    public IEnumerable<string> GetPermissions(string organizationType, string planRole)
    {
        planRole = ToListedRole(organizationType, planRole);
        // Get the generic role that this plan role maps to
        var genericRole = MapToGenericRole(organizationType, planRole);

        var permissions = new List<string>();

        // Base permissions by generic role
        switch (genericRole)
        {
            // Owner returns at once with the wildcard alone, before the type-specific switch. So
            // club President and VicePresident, both mapped to Owner, never get "officers.manage"
            // added explicitly.
            case NorraTia.Domain.Enums.OrganizationRole.Owner:
                permissions.AddRange(["*"]);
                return permissions;
            // Admin is Editor plus inventory delete, member invite and edit, and settings write.
            case NorraTia.Domain.Enums.OrganizationRole.Admin:
                permissions.AddRange([
                    "inventory.read", "inventory.write", "inventory.delete",
                    "members.read", "members.invite", "members.edit",
                    "settings.read", "settings.write"
                ]);
                break;
            // A role that falls through to a default arm in MapToGenericRole ends up with exactly
            // this set, unless a type-specific branch below adds to it.
            case NorraTia.Domain.Enums.OrganizationRole.Editor:
                permissions.AddRange([
                    "inventory.read", "inventory.write",
                    "members.read", "settings.read"
                ]);
                break;
            // This is the smallest base set, and only the family Child branch removes anything
            // from it.
            case NorraTia.Domain.Enums.OrganizationRole.Viewer:
                permissions.AddRange([
                    "inventory.read", "members.read"
                ]);
                break;
        }

        // Organization-type specific permissions
        switch (organizationType?.ToLowerInvariant())
        {
            // Child maps to Viewer, so it starts with only "inventory.read" and "members.read".
            // Removing "inventory.delete" changes nothing, and the result is just
            // "inventory.read".
            case "family":
                // Child has limited permissions
                if (planRole == "Child")
                {
                    permissions.Remove("inventory.delete");
                    permissions.Remove("members.read");
                }
                break;

            // Treasurer and Secretary map to Admin, and Moderator maps to Editor. The extra
            // permissions here are added on top of those base sets. For example, Treasurer ends
            // with the eight Admin permissions plus whatever the officer check adds, plus
            // "dues.manage" and "billing.read".
            case "club":
                // Officers have extra permissions
                if (ClubPlanRoles.IsOfficer(planRole))
                {
                    permissions.Add("officers.manage");
                }
                // The role was turned into its listed spelling above, so == matches any casing,
                // like the other single-role checks in this switch.
                if (planRole == "Treasurer")
                {
                    permissions.Add("dues.manage");
                    permissions.Add("billing.read");
                }
                if (planRole == "Moderator")
                {
                    permissions.Add("content.moderate");
                }
                break;

            // The Registrar and VolunteerCoordinator additions stack on the Admin base set,
            // because both map to Admin.
            case "museum":
                // Museum-specific permissions
                if (planRole == "VolunteerCoordinator")
                {
                    permissions.Add("volunteers.manage");
                    permissions.Add("schedule.manage");
                }
                if (planRole == "Registrar")
                {
                    permissions.Add("loans.manage");
                    permissions.Add("accessions.manage");
                }
                // Volunteer, Docent and Intern all map to Viewer in MapToGenericRole. Whatever
                // this check adds sits on top of "inventory.read" and "members.read".
                if (MuseumPlanRoles.IsVolunteerRole(planRole))
                {
                    permissions.Add("hours.log");
                }
                if (planRole == "Docent")
                {
                    permissions.Add("tours.view");
                }
                break;
        }

        // Duplicates from stacked branches are dropped here. The result is a deferred sequence
        // over a list built fresh on each call, so callers never share it.
        return permissions.Distinct();
    }

    #region Role Definitions

    /// <summary>
    /// Each call builds a new collection, so callers cannot change a shared role list. SortOrder
    /// counts up from 0 in list order in every list.
    /// </summary>
    private static IEnumerable<PlanRoleInfo> GetPersonalRoles()
    {
        return
        [
            new() { Value = "Owner", DisplayName = "Owner", Description = "Full access to all features", SortOrder = 0 }
        ];
    }

    /// <summary>
    /// Here Adult maps to the generic Admin and Child to Viewer. MapToPlanRole sends both Admin and
    /// Editor to "Adult", so a family Editor that is mapped out and back returns as Admin.
    /// </summary>
    private static IEnumerable<PlanRoleInfo> GetFamilyRoles()
    {
        return
        [
            new() { Value = "Owner", DisplayName = "Owner", Description = "Account owner with full access and billing", SortOrder = 0 },
            new() { Value = "Adult", DisplayName = "Adult", Description = "Full inventory access, can manage children", SortOrder = 1 },
            new() { Value = "Child", DisplayName = "Child", Description = "View and add items only, no financials or delete", SortOrder = 2 }
        ];
    }

    /// <summary>
    /// IsOfficer is set only on the first four entries, President through Treasurer. Admin and
    /// Moderator are not officers even though they map to Admin and Editor.
    /// </summary>
    private static IEnumerable<PlanRoleInfo> GetClubRoles()
    {
        return
        [
            new() { Value = "President", DisplayName = "President", Description = "Club leader with full access", IsOfficer = true, SortOrder = 0 },
            new() { Value = "VicePresident", DisplayName = "Vice President", Description = "Second in command", IsOfficer = true, SortOrder = 1 },
            new() { Value = "Secretary", DisplayName = "Secretary", Description = "Manages members and communications", IsOfficer = true, SortOrder = 2 },
            new() { Value = "Treasurer", DisplayName = "Treasurer", Description = "Manages finances and dues", IsOfficer = true, SortOrder = 3 },
            new() { Value = "Admin", DisplayName = "Administrator", Description = "Club administrator", SortOrder = 4 },
            new() { Value = "Moderator", DisplayName = "Moderator", Description = "Content moderator", SortOrder = 5 },
            new() { Value = "Member", DisplayName = "Member", Description = "Regular club member", SortOrder = 6 },
            new() { Value = "Guest", DisplayName = "Guest", Description = "Limited view-only access", SortOrder = 7 }
        ];
    }

    /// <summary>
    /// IsVolunteer is set on exactly the three roles that MapToGenericRole sends to Viewer:
    /// Volunteer, Docent and Intern.
    /// </summary>
    private static IEnumerable<PlanRoleInfo> GetMuseumRoles()
    {
        return
        [
            new() { Value = "Director", DisplayName = "Director", Description = "Museum director with full access", SortOrder = 0 },
            new() { Value = "Curator", DisplayName = "Curator", Description = "Collection management and exhibits", SortOrder = 1 },
            new() { Value = "Registrar", DisplayName = "Registrar", Description = "Documentation, loans, and accessions", SortOrder = 2 },
            new() { Value = "Archivist", DisplayName = "Archivist", Description = "Photos, documents, and research", SortOrder = 3 },
            new() { Value = "Educator", DisplayName = "Educator", Description = "Education programs and public galleries", SortOrder = 4 },
            new() { Value = "VolunteerCoordinator", DisplayName = "Volunteer Coordinator", Description = "Manages volunteer program", SortOrder = 5 },
            new() { Value = "Staff", DisplayName = "Staff", Description = "General staff member", SortOrder = 6 },
            new() { Value = "Volunteer", DisplayName = "Volunteer", Description = "Museum volunteer", IsVolunteer = true, SortOrder = 7 },
            new() { Value = "Docent", DisplayName = "Docent", Description = "Tour guide volunteer", IsVolunteer = true, SortOrder = 8 },
            new() { Value = "Intern", DisplayName = "Intern", Description = "Temporary intern position", IsVolunteer = true, SortOrder = 9 }
        ];
    }

    /// <summary>
    /// These values equal the OrganizationRole names, so enterprise roles map one-to-one in both
    /// directions.
    /// </summary>
    private static IEnumerable<PlanRoleInfo> GetEnterpriseRoles()
    {
        return
        [
            new() { Value = "Owner", DisplayName = "Owner", Description = "Account owner with full access", SortOrder = 0 },
            new() { Value = "Admin", DisplayName = "Administrator", Description = "Full access except billing", SortOrder = 1 },
            new() { Value = "Editor", DisplayName = "Editor", Description = "Can add and edit inventory", SortOrder = 2 },
            new() { Value = "Viewer", DisplayName = "Viewer", Description = "Read-only access", SortOrder = 3 }
        ];
    }

    #endregion
}
