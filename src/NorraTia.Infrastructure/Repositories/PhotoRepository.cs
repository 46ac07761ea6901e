/*
 * Queries photo records that point at an entity through an EntityId and an EntityType string. The
 * queries list photos, find the primary photo, count photos and total storage per organization.
 * Only the count by entity filters out rows with DeletedAt set, and the rolling stock count reuses
 * it with a fixed type name.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Repositories;

public class PhotoRepository : BaseRepository<Photo>
{
    public PhotoRepository(TenantDbContext context) : base(context)
    {
    }

    public async Task<IEnumerable<Photo>> GetByEntityAsync(Guid entityId, string entityType, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Where(p => p.EntityId == entityId && p.EntityType == entityType)
            .OrderBy(p => p.DisplayOrder)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// If several rows for the same entity carry IsPrimary, whichever the database returns first is
    /// used; if none does, the result is null.
    /// </summary>
    public async Task<Photo?> GetPrimaryPhotoAsync(Guid entityId, string entityType, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .FirstOrDefaultAsync(p => p.EntityId == entityId && p.EntityType == entityType && p.IsPrimary, cancellationToken);
    }

    public async Task<IEnumerable<Photo>> GetOrphanedPhotosAsync(DateTime olderThan, CancellationToken cancellationToken = default)
    {
        // The cutoff is strict, so a photo created exactly at olderThan is not returned.
        return await _dbSet
            .Where(p => p.EntityId == Guid.Empty && p.CreatedAt < olderThan)
            .ToListAsync(cancellationToken);
    }

    public async Task<long> GetTotalStorageUsedAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Where(p => p.OrganizationId == organizationId)
            .SumAsync(p => p.FileSize, cancellationToken);
    }

    public async Task<int> GetCountByEntityAsync(Guid entityId, string entityType, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Where(p => p.EntityId == entityId && p.EntityType == entityType && p.DeletedAt == null)
            .CountAsync(cancellationToken);
    }

    public async Task<int> GetCountByRollingStockAsync(Guid rollingStockId, CancellationToken cancellationToken = default)
    {
        // The literal must equal the EntityType stored on photos exactly, because the comparison
        // is plain equality.
        return await GetCountByEntityAsync(rollingStockId, "RollingStock", cancellationToken);
    }
}
