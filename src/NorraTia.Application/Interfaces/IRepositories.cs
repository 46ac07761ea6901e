/*
 * Defines the generic repository that entity repositories such as IRollingStockRepository extend.
 * Predicates and sort keys are expression trees, so an implementation can translate them into a
 * query. Query and QueryNoTracking expose IQueryable for anything the fixed methods lack.
 * IRollingStockRepository adds organization-scoped lookups, counts and a paged search that returns
 * the items with a total count.
 */
using System.Linq.Expressions;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Interfaces;
/// <summary>
/// Base repository interface with common CRUD operations
/// </summary>
public interface IRepository<TEntity> where TEntity : BaseEntity
{
    Task<TEntity?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    Task<TEntity?> SingleOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    /// <summary>
    /// The predicate is optional here, unlike FindAsync and AnyAsync, so a call without one asks
    /// for a count of all entities.
    /// </summary>
    Task<int> CountAsync(Expression<Func<TEntity, bool>>? predicate = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// AddAsync hands back an entity, while UpdateAsync and the delete methods return nothing.
    /// </summary>
    Task<TEntity> AddAsync(TEntity entity, CancellationToken cancellationToken = default);
    Task UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
    Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default);
    Task DeleteRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);
    /// <summary>
    /// orderBy is typed to object, so a value-type key such as a DateTime reaches the expression
    /// wrapped in a conversion to object; pageNumber and pageSize are plain ints with no stated
    /// base or bound.
    /// </summary>
    Task<IEnumerable<TEntity>> GetPagedAsync(
        int pageNumber,
        int pageSize,
        Expression<Func<TEntity, object>>? orderBy = null,
        bool ascending = true,
        Expression<Func<TEntity, bool>>? predicate = null,
        CancellationToken cancellationToken = default);
    IQueryable<TEntity> Query();
    /// <summary>
    /// Both return IQueryable, so queries built on them run only when they are enumerated.
    /// </summary>
    IQueryable<TEntity> QueryNoTracking();
}
/// <summary>
/// Repository for rolling stock
/// </summary>
public interface IRollingStockRepository : IRepository<RollingStock>
{
    /// <summary>
    /// Every rolling stock query except GetByIdWithDetailsAsync takes an organizationId; that one
    /// is scoped by the id alone.
    /// </summary>
    Task<IEnumerable<RollingStock>> GetAllWithDetailsAsync(Guid organizationId, CancellationToken cancellationToken = default);
    Task<RollingStock?> GetByIdWithDetailsAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IEnumerable<RollingStock>> GetByScaleAsync(Guid organizationId, string scale, CancellationToken cancellationToken = default);
    Task<IEnumerable<RollingStock>> GetByManufacturerAsync(Guid organizationId, string manufacturer, CancellationToken cancellationToken = default);
    Task<IEnumerable<RollingStock>> GetByStatusAsync(Guid organizationId, string status, CancellationToken cancellationToken = default);
    /// <summary>
    /// Counts come back keyed by the scale or status string, matching the string filters of
    /// GetByScaleAsync and GetByStatusAsync.
    /// </summary>
    Task<Dictionary<string, int>> GetCountByScaleAsync(Guid organizationId, CancellationToken cancellationToken = default);
    Task<Dictionary<string, int>> GetCountByStatusAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search rolling stock with advanced criteria including images, documents, historical data,
    /// construction details, motor specs, and decoder information.
    /// </summary>
    Task<(IEnumerable<RollingStock> Items, int TotalCount)> SearchWithCriteriaAsync(
        Guid organizationId,
        string? searchTerm = null,
        RollingStockType? type = null,
        string? scale = null,
        string? manufacturer = null,
        ItemCondition? condition = null,
        Guid? locationId = null,
        List<string>? tags = null,
        decimal? minValue = null,
        decimal? maxValue = null,
        bool? hasPhotos = null,
        bool? hasDcc = null,
        bool? hasSound = null,
        int page = 1,
        int pageSize = 25,
        string sortBy = "CreatedAt",
        bool sortDescending = false,
        CancellationToken cancellationToken = default);
}
