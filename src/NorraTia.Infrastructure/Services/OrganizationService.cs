/*
 * Manages organizations and their memberships for the signed-in user through the injected database
 * context. Reads return DTOs, or null or an empty list when something fails. Writes return a
 * Result. The update, add, role-change and remove methods first call CheckUserPermissionAsync,
 * which looks up the caller's active membership and role in the target organization. They then
 * load the entity, change it and commit with a single SaveChangesAsync. Every public method
 * catches exceptions, logs them and turns them into a null, an empty list or a failure Result
 * instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Billing;
using NorraTia.Application.DTOs.Organizations;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implements IOrganizationService. It holds no state of its own beyond the injected context,
/// current-user service and logger, so all data lives in the database context.
/// </summary>
public class OrganizationService : IOrganizationService
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies the caller's UserId. Guid.Empty is treated throughout as "not authenticated".
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<OrganizationService> _logger;

    public OrganizationService(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<OrganizationService> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Returns null both when the organization does not exist or is soft-deleted (DeletedAt set)
    /// and when any query throws, so callers cannot tell these cases apart. Member count, inventory
    /// count and subscription come from three further queries run one after another once the
    /// organization is found.
    /// </summary>
    public async Task<OrganizationDto?> GetOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId && o.DeletedAt == null, cancellationToken);

            if (organization == null)
            {
                return null;
            }

            // Counts only memberships with Active status, so invited or other non-active members
            // are excluded from MemberCount.
            var memberCount = await _context.OrganizationMemberships
                .CountAsync(m => m.OrganizationId == organizationId && m.Status == MemberStatus.Active, cancellationToken);

            var inventoryCount = await _context.RollingStocks
                .CountAsync(r => r.OrganizationId == organizationId && r.DeletedAt == null, cancellationToken);

            // A subscription counts only if its status is Active and CurrentPeriodEnd is still
            // later than the current UTC time. Plan is included so its name can be read, and a
            // missing plan shows as "Unknown".
            var subscription = await _context.OrganizationSubscriptions
                .Include(s => s.Plan)
                .FirstOrDefaultAsync(s => s.OrganizationId == organizationId && s.Status == SubscriptionStatus.Active && s.CurrentPeriodEnd > DateTime.UtcNow, cancellationToken);

            return new OrganizationDto
            {
                Id = organization.Id,
                Name = organization.Name,
                Slug = organization.Slug,
                Type = organization.Type,
                Email = organization.Email,
                Phone = organization.Phone,
                Address = organization.Address,
                Settings = organization.Settings,
                CreatedAt = organization.CreatedAt,
                UpdatedAt = organization.UpdatedAt,
                MemberCount = memberCount,
                InventoryCount = inventoryCount,
                ActiveSubscription = subscription != null
                    ? new SubscriptionDto
                    {
                        Id = subscription.Id,
                        PlanName = subscription.Plan?.Name ?? "Unknown",
                        Status = subscription.Status.ToString(),
                        CurrentPeriodEnd = subscription.CurrentPeriodEnd,
                        CreatedAt = subscription.CreatedAt
                    }
                    : null
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting organization {OrganizationId}", organizationId);
            return null;
        }
    }

    /// <summary>
    /// Creates an Owner-type organization and makes the caller its owner with a primary membership.
    /// A user may hold at most one primary membership across all organizations, so a second call
    /// from the same user fails before anything is written.
    /// </summary>
    public async Task<Result<OrganizationDto>> CreateOrganizationAsync(string name, string? description = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            if (userId == Guid.Empty)
            {
                return Result<OrganizationDto>.Failure("User not authenticated");
            }

            var existingMembership = await _context.OrganizationMemberships
                .AnyAsync(om => om.UserId == userId && om.IsPrimary, cancellationToken);

            if (existingMembership)
            {
                return Result<OrganizationDto>.Failure("User already has a primary organization");
            }

            // If no user row matches the id, the organization's email falls back to a fixed
            // placeholder rather than failing.
            ApplicationUser? creator = await _context.Users.FindAsync(new object[] { userId }, cancellationToken);

            var organization = Organization.Create(
                name: name,
                type: OrganizationType.Owner,
                email: creator?.Email ?? "noreply@example.com");

            await _context.Organizations.AddAsync(organization, cancellationToken);

            // The membership links to the new organization through organization.Id, which is read
            // before anything is saved.
            var membership = OrganizationMembership.Create(
                userId: userId,
                organizationId: organization.Id,
                role: OrganizationRole.Owner,
                isPrimary: true);

            await _context.OrganizationMemberships.AddAsync(membership, cancellationToken);

            // Organization and membership are saved in the same SaveChangesAsync call, so they are
            // persisted together.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created organization {OrganizationId} for user {UserId}",
                organization.Id,
                userId);

            // The counts are fixed rather than queried: the creator is the only member (1), no
            // inventory exists yet (0), and no subscription has been created.
            return Result<OrganizationDto>.Success(new OrganizationDto
            {
                Id = organization.Id,
                Name = organization.Name,
                Slug = organization.Slug,
                Type = organization.Type,
                Email = organization.Email,
                Phone = organization.Phone,
                Address = organization.Address,
                Settings = organization.Settings,
                CreatedAt = organization.CreatedAt,
                UpdatedAt = organization.UpdatedAt,
                MemberCount = 1,
                InventoryCount = 0,
                ActiveSubscription = null
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating organization");
            return Result<OrganizationDto>.Failure("Failed to create organization");
        }
    }

    /// <summary>
    /// The existence check runs before the permission check, so a missing or soft-deleted
    /// organization reports "Organization not found" even to callers without rights. Only Owners
    /// and Managers may update.
    /// </summary>
    public async Task<Result> UpdateOrganizationAsync(Guid organizationId, string? name = null, string? description = null, bool? isPublic = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId && o.DeletedAt == null, cancellationToken);

            if (organization == null)
            {
                return Result.Failure("Organization not found");
            }

            var hasPermission = await CheckUserPermissionAsync(organizationId, new[] { OrganizationRole.Owner, OrganizationRole.Manager }, cancellationToken);
            if (!hasPermission)
            {
                return Result.Failure("Insufficient permissions");
            }

            // Null or whitespace name keeps the current name, a null description keeps the current
            // description, and Type, Website and Phone are passed back unchanged. For example,
            // name " " with description "Club" changes only the description.
            organization.UpdateDetails(string.IsNullOrWhiteSpace(name) ? organization.Name : name, organization.Type,
                description ?? organization.Description!, organization.Website!, organization.Phone!);
            // A null isPublic leaves the public-view flag as it was.
            organization.AllowPublicView = isPublic ?? organization.AllowPublicView;

            organization.UpdatedAt = DateTime.UtcNow;
            // UpdatedBy stores the caller's id as a string; an unauthenticated caller cannot reach
            // this line because the permission check rejects Guid.Empty.
            organization.UpdatedBy = _currentUserService.UserId.ToString();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated organization {OrganizationId}", organizationId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating organization {OrganizationId}", organizationId);
            return Result.Failure("Failed to update organization");
        }
    }

    /// <summary>
    /// Lists only Active memberships, projected straight into DTOs inside the query. On any error
    /// it returns an empty list, which looks the same as an organization with no members.
    /// </summary>
    public async Task<List<OrganizationMemberDto>> GetMembersAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _context.OrganizationMemberships
                .Include(om => om.User)
                .Where(om => om.OrganizationId == organizationId && om.Status == MemberStatus.Active)
                .Select(om => new OrganizationMemberDto
                {
                    Id = om.Id,
                    UserId = om.UserId,
                    UserEmail = om.User.Email,
                    UserDisplayName = om.User.DisplayName,
                    Role = om.Role,
                    Status = om.Status,
                    IsPrimary = om.IsPrimary,
                    JoinedAt = om.JoinedAt,
                    InvitedAt = om.InvitedAt,
                    CustomPermissions = om.CustomPermissions
                })
                .ToListAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting members for organization {OrganizationId}", organizationId);
            return new List<OrganizationMemberDto>();
        }
    }

    /// <summary>
    /// Uses two permission levels. An Owner or Manager may add members, but adding someone as Owner
    /// needs the caller to be an Owner too. For example, a Manager adding with role Owner passes
    /// the first check and fails the second.
    /// </summary>
    public async Task<Result> AddMemberAsync(Guid organizationId, string email, OrganizationRole role = OrganizationRole.Member, CancellationToken cancellationToken = default)
    {
        try
        {
            var hasPermission = await CheckUserPermissionAsync(organizationId, new[] { OrganizationRole.Owner, OrganizationRole.Manager }, cancellationToken);
            if (!hasPermission)
            {
                return Result.Failure("Insufficient permissions");
            }

            if (role == OrganizationRole.Owner)
            {
                var isOwner = await CheckUserPermissionAsync(organizationId, new[] { OrganizationRole.Owner }, cancellationToken);
                if (!isOwner)
                {
                    return Result.Failure("Only owners can add owners");
                }
            }

            // The target must already have a user account whose email matches exactly. No account
            // is created here.
            var user = await _context.Users
                .FirstOrDefaultAsync(u => u.Email == email, cancellationToken);

            if (user == null)
            {
                return Result.Failure($"User with email {email} not found");
            }

            // The duplicate check looks only at Active memberships in this organization. A user
            // whose earlier membership is not Active can be added again as a new row.
            var existingMembership = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == organizationId && om.UserId == user.Id && om.Status == MemberStatus.Active, cancellationToken);

            if (existingMembership)
            {
                return Result.Failure("User is already a member");
            }

            // New members are never primary. The caller's id is passed as the last argument.
            var membership = OrganizationMembership.Create(
                userId: user.Id,
                organizationId: organizationId,
                role: role,
                isPrimary: false,
                false,
                false,
                _currentUserService.UserId);

            await _context.OrganizationMemberships.AddAsync(membership, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Added user {UserId} to organization {OrganizationId} with role {Role}",
                user.Id,
                organizationId,
                role);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding member to organization {OrganizationId}", organizationId);
            return Result.Failure("Failed to add member");
        }
    }

    /// <summary>
    /// Only Owners may change roles. memberId is the membership's own Id, not the user's Id, and
    /// the lookup is limited to this organization, so an id from another organization yields
    /// "Member not found".
    /// </summary>
    public async Task<Result> UpdateMemberRoleAsync(Guid organizationId, Guid memberId, OrganizationRole newRole, CancellationToken cancellationToken = default)
    {
        try
        {
            var hasPermission = await CheckUserPermissionAsync(organizationId, new[] { OrganizationRole.Owner }, cancellationToken);
            if (!hasPermission)
            {
                return Result.Failure("Only owners can change member roles");
            }

            var membership = await _context.OrganizationMemberships
                .FirstOrDefaultAsync(om => om.Id == memberId && om.OrganizationId == organizationId, cancellationToken);

            if (membership == null)
            {
                return Result.Failure("Member not found");
            }

            // The guard runs only when an Owner is being moved to a different role. With two
            // active Owners the count is 2 and the change is allowed. With one, the count is 1 and
            // it is rejected, so an organization keeps at least one active Owner through this
            // path.
            if (membership.Role == OrganizationRole.Owner && newRole != OrganizationRole.Owner)
            {
                var ownerCount = await _context.OrganizationMemberships
                    .CountAsync(om => om.OrganizationId == organizationId && om.Role == OrganizationRole.Owner && om.Status == MemberStatus.Active, cancellationToken);

                if (ownerCount <= 1)
                {
                    return Result.Failure("Cannot remove the last owner");
                }
            }

            // UpdateRole changes the tracked entity, and the following SaveChangesAsync persists
            // it.
            membership.UpdateRole(newRole);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated member {MemberId} role to {Role} in organization {OrganizationId}",
                memberId,
                newRole,
                organizationId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating member role in organization {OrganizationId}", organizationId);
            return Result.Failure("Failed to update member role");
        }
    }

    /// <summary>
    /// Owners and Managers may remove members. memberId is the membership Id, scoped to this
    /// organization.
    /// </summary>
    public async Task<Result> RemoveMemberAsync(Guid organizationId, Guid memberId, CancellationToken cancellationToken = default)
    {
        try
        {
            var hasPermission = await CheckUserPermissionAsync(organizationId, new[] { OrganizationRole.Owner, OrganizationRole.Manager }, cancellationToken);
            if (!hasPermission)
            {
                return Result.Failure("Insufficient permissions");
            }

            var membership = await _context.OrganizationMemberships
                .FirstOrDefaultAsync(om => om.Id == memberId && om.OrganizationId == organizationId, cancellationToken);

            if (membership == null)
            {
                return Result.Failure("Member not found");
            }

            // The last-owner guard applies whenever the target membership is an Owner, whatever
            // the caller's role. If one active Owner remains, the count is 1 and removal is
            // refused.
            if (membership.Role == OrganizationRole.Owner)
            {
                var ownerCount = await _context.OrganizationMemberships
                    .CountAsync(om => om.OrganizationId == organizationId && om.Role == OrganizationRole.Owner && om.Status == MemberStatus.Active, cancellationToken);

                if (ownerCount <= 1)
                {
                    return Result.Failure("Cannot remove the last owner");
                }
            }

            // Removal is a soft delete: the row stays and only DeletedAt and UpdatedAt are set to
            // the current UTC time.
            membership.DeletedAt = DateTime.UtcNow;
            membership.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Removed member {MemberId} from organization {OrganizationId}", memberId, organizationId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing member from organization {OrganizationId}", organizationId);
            return Result.Failure("Failed to remove member");
        }
    }

    /// <summary>
    /// Returns true only if the caller is authenticated, has an Active membership in the given
    /// organization, and that membership's role is one of allowedRoles. Every other case yields
    /// false, including a Guid.Empty user or no membership. Exceptions are not caught here and
    /// propagate to the calling method's handler.
    /// </summary>
    private async Task<bool> CheckUserPermissionAsync(Guid organizationId, OrganizationRole[] allowedRoles, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
        {
            return false;
        }

        var membership = await _context.OrganizationMemberships
            .FirstOrDefaultAsync(om => om.OrganizationId == organizationId && om.UserId == userId && om.Status == MemberStatus.Active, cancellationToken);

        // Only the first matching active membership is examined, so its single role decides the
        // result.
        return membership != null && allowedRoles.Contains(membership.Role);
    }
}
