/*
 * Returns the current user's active memberships in organizations that are not deleted, each with a
 * subscription tier, in a fixed display order. A first query builds the results with the tier left
 * null, a second query reads tiers for just those organizations, and a loop copies each tier onto
 * its membership before sorting.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Organizations;

public class ListUserOrganizationsQueryHandler : IQueryHandler<ListUserOrganizationsQuery, List<UserOrganizationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public ListUserOrganizationsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<List<UserOrganizationResult>> HandleAsync(ListUserOrganizationsQuery query, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        // An empty user id ends the call with an empty list before any database query runs.
        if (userId == Guid.Empty)
        {
            return new List<UserOrganizationResult>();
        }

        var memberships = await _context.OrganizationMemberships
            .Include(m => m.Organization)
            .Where(m => m.UserId == userId && m.Status == MemberStatus.Active && m.Organization.DeletedAt == null)
            .Select(m => new UserOrganizationResult
            {
                OrganizationId = m.OrganizationId,
                Name = m.Organization.Name ?? "Unnamed Organization",
                Role = m.Role,
                IsPrimary = m.IsPrimary,
                IsHomeOrganization = m.IsHomeOrganization,
                SubscriptionTier = null
            })
            .ToListAsync(cancellationToken);

        // With no memberships there are no organization ids to look up, so the tier query is
        // skipped.
        if (memberships.Count == 0)
        {
            return memberships;
        }

        var orgIds = memberships.Select(m => m.OrganizationId).Distinct().ToList();

        // Only active, non-deleted subscriptions count, and per organization the one with the
        // latest CreatedAt wins, so each key appears once in the dictionary; the tier stays null
        // when there is no match or no plan.
        var tierMap = (await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => orgIds.Contains(s.OrganizationId) && s.Status == SubscriptionStatus.Active && s.DeletedAt == null)
            .GroupBy(s => s.OrganizationId)
            .Select(g => g.OrderByDescending(x => x.CreatedAt).First())
            .ToListAsync(cancellationToken))
            .ToDictionary(s => s.OrganizationId, s => s.Plan?.Tier.ToString());

        foreach (var m in memberships)
        {
            if (tierMap.TryGetValue(m.OrganizationId, out var tier))
            {
                m.SubscriptionTier = tier;
            }
        }

        // Primary and home organizations come first; the role key then sorts ascending, so other
        // roles (1) precede Admin (2) and Owner (3), with Name breaking ties.
        return memberships
            .OrderByDescending(m => m.IsPrimary)
            .ThenByDescending(m => m.IsHomeOrganization)
            .ThenBy(m => m.Role == OrganizationRole.Owner ? 3 : m.Role == OrganizationRole.Admin ? 2 : 1)
            .ThenBy(m => m.Name)
            .ToList();
    }
}
