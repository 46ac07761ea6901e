/*
 * Reads marketplace listings and excludes soft-deleted rows in every query by requiring DeletedAt
 * to be null. Queries that return listings eager-load the related RollingStock and sort newest
 * first by CreatedAt. SearchAsync builds one IQueryable from optional filters, and the database
 * runs it as a single query when it is listed.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Repositories;

public class MarketplaceListingRepository : BaseRepository<MarketplaceListing>
{
    public MarketplaceListingRepository(TenantDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Returns true when at least one non-deleted listing in Active status points at the stock
    /// item; listings in any other status do not count.
    /// </summary>
    public async Task<bool> HasActiveListingAsync(Guid rollingStockId, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .AnyAsync(ml => ml.RollingStockId == rollingStockId && ml.Status == ListingStatus.Active && ml.DeletedAt == null, cancellationToken);
    }

    public async Task<IEnumerable<MarketplaceListing>> GetActiveListingsByOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Include(ml => ml.RollingStock)
            .Where(ml => ml.OrganizationId == organizationId && ml.Status == ListingStatus.Active && ml.DeletedAt == null)
            .OrderByDescending(ml => ml.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<MarketplaceListing>> SearchAsync(
        string? searchTerm,
        decimal? minPrice,
        decimal? maxPrice,
        ListingStatus? status,
        CancellationToken cancellationToken = default)
    {
        // Each later Where is added only when its argument is supplied, so a call with every
        // filter null returns all non-deleted listings in any status.
        var query = _dbSet
            .Include(ml => ml.RollingStock)
            .Where(ml => ml.DeletedAt == null);

        // Apply search term filter
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Both sides are lowered, so matching ignores case: a term of "GP9" matches a road
            // number of "gp9-1".
            searchTerm = searchTerm.ToLower();
            // RollingStock and RoadNumber are null-checked, so listings without stock or without a
            // road number can still match on Title or Description.
            query = query.Where(ml =>
                ml.Title.ToLower().Contains(searchTerm) ||
                ml.Description.ToLower().Contains(searchTerm) ||
                (ml.RollingStock != null && (
                    ml.RollingStock.RoadName.ToLower().Contains(searchTerm) ||
                    (ml.RollingStock.RoadNumber != null && ml.RollingStock.RoadNumber.ToLower().Contains(searchTerm))
                )));
        }

        // Apply price filters
        // Note: AskingPriceCents is stored as cents, but filters are in dollars
        if (minPrice.HasValue)
        {
            // Both bounds are inclusive: a minPrice of 12.50 becomes 1250, which keeps a listing
            // priced at exactly 1250 cents.
            query = query.Where(ml => ml.AskingPriceCents >= minPrice.Value * 100m);
        }

        if (maxPrice.HasValue)
        {
            query = query.Where(ml => ml.AskingPriceCents <= maxPrice.Value * 100m);
        }

        // Apply status filter
        if (status.HasValue)
        {
            query = query.Where(ml => ml.Status == status.Value);
        }

        return await query.OrderByDescending(ml => ml.CreatedAt).ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<MarketplaceListing>> GetByStatusAsync(ListingStatus status, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Include(ml => ml.RollingStock)
            .Where(ml => ml.Status == status && ml.DeletedAt == null)
            .OrderByDescending(ml => ml.CreatedAt)
            .ToListAsync(cancellationToken);
    }
}
