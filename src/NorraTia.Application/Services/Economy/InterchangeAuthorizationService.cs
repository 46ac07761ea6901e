using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Economy;

/// <summary>
/// Decides whether a user may manage an organization's interchange data. The user must
/// hold a live (not deleted) membership in the organization, and either have an admin
/// or owner role there or carry the "interchange.manage" permission.
/// </summary>
public sealed class InterchangeAuthorizationService : IInterchangeAuthorizationService
{
    public const string ManagePermission = "interchange.manage";

    private readonly IApplicationDbContext _context;

    public InterchangeAuthorizationService(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<bool> CanManageOrgInterchangeAsync(
        Guid userId, Guid organizationId, CancellationToken ct = default)
    {
        // An empty id can never match a membership, so the check returns false without querying
        // the database.
        if (userId == Guid.Empty || organizationId == Guid.Empty) return false;
        var membership = await _context.Set<OrganizationMembership>()
            .FirstOrDefaultAsync(
                m => m.OrganizationId == organizationId && m.UserId == userId && m.DeletedAt == null,
                ct);
        if (membership is null) return false;
        // Admin and owner roles are enough on their own. Any other role needs the explicit
        // permission string.
        return membership.Role is OrganizationRole.RailroadAdmin or OrganizationRole.RailroadOwner
            || membership.HasPermission(ManagePermission);
    }
}
