/*
 * Declares a generic contract for listing, fetching, creating, updating, deleting and reordering
 * entities of any BaseEntity subtype, each answer wrapped in a Result.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Generic lookup/enum service for entities that extend BaseEntity.
/// </summary>
public interface ILookupService<T> where T : BaseEntity
{
    Task<Result<List<T>>> GetAllAsync(CancellationToken ct = default);
    Task<Result<T>> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Result<Guid>> CreateAsync(T entity, CancellationToken ct = default);
    Task<Result<Guid>> UpdateAsync(T entity, CancellationToken ct = default);
    Task<Result<bool>> DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes the desired order as one list of ids rather than a position per entity.
    /// </summary>
    Task<Result<int>> ReorderAsync(List<Guid> orderedIds, CancellationToken ct = default);
}
