using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing user organization memberships.
/// Implements ADR-0060: Multi-Organization Context Switching.
/// </summary>
public class UserOrganizationService : IUserOrganizationService
{
    private readonly TenantDbContext _context;
    private readonly ILogger<UserOrganizationService> _logger;

    public UserOrganizationService(TenantDbContext context, ILogger<UserOrganizationService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Gets the user's primary organization ID.
    /// </summary>
    public async Task<Guid?> GetPrimaryOrganizationIdAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // If several live memberships are flagged primary, FirstOrDefaultAsync returns one of them
        // with no ordering, so the result is not fixed.
        var primaryId = await _context.OrganizationMemberships
            .Where(om => om.UserId == userId && om.IsPrimary && om.DeletedAt == null)
            .Select(om => (Guid?)om.OrganizationId)
            .FirstOrDefaultAsync(cancellationToken);

        // Null means no live primary membership; callers needing a fallback use
        // GetHomeOrganizationIdAsync.
        if (primaryId == null)
        {
            _logger.LogWarning(
                "User {UserId} has no primary organization membership. This may indicate incomplete registration or data migration.",
                userId);
        }

        return primaryId;
    }

    /// <summary>
    /// Gets the user's primary organization entity.
    /// </summary>
    public async Task<Organization?> GetPrimaryOrganizationAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var membership = await _context.OrganizationMemberships
            .Include(om => om.Organization)
            .Where(om => om.UserId == userId && om.IsPrimary && om.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Null both when there is no primary membership and when the included Organization is not
        // loaded.
        return membership?.Organization;
    }

    /// <summary>
    /// Gets the user's organization ID, preferring the primary organization.
    /// Falls back to the home organization if no primary is set (data migration scenario).
    /// </summary>
    public async Task<Guid?> GetHomeOrganizationIdAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // First, try to get primary organization
        var primaryId = await GetPrimaryOrganizationIdAsync(userId, cancellationToken);

        if (primaryId.HasValue)
        {
            return primaryId;
        }

        // Fallback: Get home organization (for data migration scenarios)
        var homeOrgId = await _context.OrganizationMemberships
            .Where(om => om.UserId == userId && om.IsHomeOrganization && om.DeletedAt == null)
            .Select(om => (Guid?)om.OrganizationId)
            .FirstOrDefaultAsync(cancellationToken);

        // Reached only when neither a primary nor a home membership exists; null is returned
        // rather than thrown, so callers must handle it.
        if (homeOrgId == null)
        {
            _logger.LogError(
                "User {UserId} has no primary OR home organization. This violates ADR-0060 requirements!",
                userId);
        }

        return homeOrgId;
    }

    /// <summary>
    /// Sets the specified organization as the user's primary organization.
    /// Automatically unsets the previous primary organization.
    /// </summary>
    public async Task SetPrimaryOrganizationAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Verify membership exists
        var membership = await _context.OrganizationMemberships
            .FirstOrDefaultAsync(
                om => om.UserId == userId && om.OrganizationId == organizationId && om.DeletedAt == null,
                cancellationToken);

        // A soft-deleted membership counts as absent, so a user cannot make a left organization
        // primary.
        if (membership == null)
        {
            throw new InvalidOperationException(
                $"User {userId} is not a member of organization {organizationId}");
        }

        // Unset all existing primary flags
        var existingPrimaries = await _context.OrganizationMemberships
            .Where(om => om.UserId == userId && om.IsPrimary && om.Id != membership.Id)
            .ToListAsync(cancellationToken);

        // Previous primaries are cleared in the same unit of work as the new one, so
        // SaveChangesAsync commits both together and never leaves two primaries or none when it
        // succeeds.
        foreach (var existing in existingPrimaries)
        {
            existing.UnsetAsPrimary();
        }

        // Set new primary
        membership.SetAsPrimary();
        // The acting user is recorded as the user whose primary changed; only the new primary
        // membership gets UpdatedBy, not the ones being unset.
        membership.UpdatedBy = userId.ToString(); // Track who made the change

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Set primary organization for user {UserId} to organization {OrgId}",
            userId, organizationId);
    }
}
