/*
 * Generic repository base over one DbSet. The constructor captures the context and its entity set.
 * Read methods turn predicates into queries and load results with ToListAsync or single-row
 * operators. Write methods only mark entities as Added, Modified or Deleted in the change tracker,
 * and nothing here calls SaveChangesAsync, so a caller must save through the same context for
 * those changes to reach the database. Query and QueryNoTracking hand out the set itself for
 * callers that build their own queries.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Repositories;

/// <summary>
/// Common reads and writes over one entity set of the tenant context. Reads pass through the
/// context's tenant and soft-delete filters; writes only stage changes until the context (or the
/// unit of work) saves.
/// </summary>
public abstract class BaseRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// Shared with subclasses so their own queries and the staged writes here go through one
    /// context and one change tracker.
    /// </summary>
    protected readonly TenantDbContext _context;
    protected readonly DbSet<TEntity> _dbSet;

    protected BaseRepository(TenantDbContext context)
    {
        _context = context;
        // The set is resolved once per repository instance and reused by every method.
        _dbSet = context.Set<TEntity>();
    }

    /// <summary>
    /// FirstOrDefaultAsync always sends a query rather than returning an already tracked instance,
    /// and it yields null when no row matches the id.
    /// </summary>
    public virtual async Task<TEntity?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        await _dbSet.FirstOrDefaultAsync(e => e.Id == id, cancellationToken);

    public virtual async Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await _dbSet.ToListAsync(cancellationToken);

    public virtual async Task<IEnumerable<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) =>
        await _dbSet.Where(predicate).ToListAsync(cancellationToken);

    /// <summary>
    /// Yields null when nothing matches, and throws InvalidOperationException when more than one
    /// row matches.
    /// </summary>
    public virtual Task<TEntity?> SingleOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) =>
        _dbSet.SingleOrDefaultAsync(predicate, cancellationToken);

    public virtual Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) =>
        _dbSet.AnyAsync(predicate, cancellationToken);

    /// <summary>
    /// A null predicate counts every row the set exposes; otherwise only the matching rows are
    /// counted.
    /// </summary>
    public virtual Task<int> CountAsync(Expression<Func<TEntity, bool>>? predicate = null, CancellationToken cancellationToken = default) =>
        predicate is null ? _dbSet.CountAsync(cancellationToken) : _dbSet.CountAsync(predicate, cancellationToken);

    public virtual async Task<TEntity> AddAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        // Only starts tracking the entity as Added; the same instance is returned so the caller
        // can keep using it before and after the save.
        await _dbSet.AddAsync(entity, cancellationToken);
        return entity;
    }

    public virtual Task UpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        // Marks the entity and the graph reachable from it as Modified, so all of their columns
        // are written at the next save, whether they changed or not.
        _dbSet.Update(entity);
        return Task.CompletedTask;
    }

    public virtual Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        // Marks the entity Deleted in the tracker; the row is affected only when the context
        // saves.
        _dbSet.Remove(entity);
        return Task.CompletedTask;
    }

    public virtual Task DeleteRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        _dbSet.RemoveRange(entities);
        return Task.CompletedTask;
    }

    /// <summary>
    /// pageNumber is 1-based, and the filter is applied before the ordering so that paging counts
    /// only matching rows.
    /// </summary>
    public virtual async Task<IEnumerable<TEntity>> GetPagedAsync(
        int pageNumber,
        int pageSize,
        Expression<Func<TEntity, object>>? orderBy = null,
        bool ascending = true,
        Expression<Func<TEntity, bool>>? predicate = null,
        CancellationToken cancellationToken = default)
    {
        IQueryable<TEntity> query = _dbSet;
        if (predicate is not null)
            query = query.Where(predicate);
        if (orderBy is not null)
            query = ascending ? query.OrderBy(orderBy) : query.OrderByDescending(orderBy);

        // Example: pageNumber 3 with pageSize 20 skips (3 - 1) * 20 = 40 rows and returns at most
        // the next 20. Without orderBy, the rows come in the order the database returns them.
        return await query.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
    }

    public virtual IQueryable<TEntity> Query() => _dbSet;

    /// <summary>
    /// Entities from this query are not tracked, so changes made to them are not saved unless they
    /// are attached again, for example through UpdateAsync.
    /// </summary>
    public virtual IQueryable<TEntity> QueryNoTracking() => _dbSet.AsNoTracking();
}
