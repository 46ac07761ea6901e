/*
 * Looks up organizations by slug, Stripe customer id, name or id, and returns null when no row
 * matches. The lookups differ in how much related data they eager-load, from none up to members
 * with their users, inventory, locations, layouts, and the subscription with its plan.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Repositories;

public class OrganizationRepository : BaseRepository<Organization>
{
    public OrganizationRepository(TenantDbContext context) : base(context)
    {
    }

    public async Task<Organization?> GetBySlugAsync(string slug, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Include(o => o.Members)
            .Include(o => o.ActiveSubscription)
            .FirstOrDefaultAsync(o => o.Slug == slug, cancellationToken);
    }

    public async Task<Organization?> GetByStripeCustomerIdAsync(string stripeCustomerId, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .FirstOrDefaultAsync(o => o.StripeCustomerId == stripeCustomerId, cancellationToken);
    }

    /// <summary>
    /// Each Include adds a join or a query, so this is the heaviest read here; the ThenInclude
    /// calls also load every member's User and the active subscription's Plan.
    /// </summary>
    public async Task<Organization?> GetWithFullDetailsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Include(o => o.Members)
                .ThenInclude(m => m.User)
            .Include(o => o.Inventory)
            .Include(o => o.Locations)
            .Include(o => o.Layouts)
            .Include(o => o.ActiveSubscription)
                .ThenInclude(s => s.Plan)
            .FirstOrDefaultAsync(o => o.Id == id, cancellationToken);
    }

    public async Task<Organization?> GetByNameAsync(string name, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .FirstOrDefaultAsync(o => o.Name == name, cancellationToken);
    }

    /// <summary>
    /// Counts rows in the membership set directly instead of loading the organization, and skips
    /// memberships whose DeletedAt is set.
    /// </summary>
    public async Task<int> GetMemberCountAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        return await _context.OrganizationMemberships
            .Where(om => om.OrganizationId == organizationId && om.DeletedAt == null)
            .CountAsync(cancellationToken);
    }

    /// <summary>
    /// Treats a soft-deleted organization as absent, whereas the other lookups here apply no
    /// DeletedAt condition.
    /// </summary>
    public async Task<bool> ExistsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .AnyAsync(o => o.Id == organizationId && o.DeletedAt == null, cancellationToken);
    }
}
