/*
 * Provides generic create, read, update, soft-delete and reorder operations over any entity set in
 * the tenant database context. Every lookup treats rows with a non-null DeletedAt as absent. Each
 * method wraps its work in a try/catch that logs the exception and returns a failed Result
 * carrying the message, so callers receive failures as values rather than exceptions. Writes stamp
 * CreatedAt, UpdatedAt or DeletedAt in UTC before SaveChangesAsync commits through the shared
 * context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// The BaseEntity constraint is what lets the queries read Id and DeletedAt and set the timestamps
/// on any T.
/// </summary>
public class LookupService<T> : ILookupService<T> where T : BaseEntity
{
    private readonly TenantDbContext _context;
    private readonly ILogger<LookupService<T>> _logger;

    public LookupService(TenantDbContext context, ILogger<LookupService<T>> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<List<T>>> GetAllAsync(CancellationToken ct = default)
    {
        try
        {
            // Soft-deleted rows are filtered in the query itself, so a set with no live rows
            // yields a successful empty list rather than a failure.
            var list = await _context.Set<T>()
                .Where(e => e.DeletedAt == null)
                .ToListAsync(ct);
            
            return Result<List<T>>.Success(list);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get all {EntityType}", typeof(T).Name);
            return Result<List<T>>.Failure($"Error retrieving {typeof(T).Name} list: {ex.Message}");
        }
    }

    public async Task<Result<T>> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            var entity = await _context.Set<T>()
                .Where(e => e.Id == id && e.DeletedAt == null)
                .FirstOrDefaultAsync(ct);

            // A missing id and a soft-deleted row both produce the same "not found" failure.
            if (entity == null)
                return Result<T>.Failure($"{typeof(T).Name} not found");

            return Result<T>.Success(entity);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get {EntityType} by ID {Id}", typeof(T).Name, id);
            return Result<T>.Failure($"Error retrieving {typeof(T).Name}: {ex.Message}");
        }
    }

    public async Task<Result<Guid>> CreateAsync(T entity, CancellationToken ct = default)
    {
        try
        {
            // Any CreatedAt value the caller supplied is replaced with the current UTC time.
            entity.CreatedAt = DateTime.UtcNow;
            
            await _context.Set<T>().AddAsync(entity, ct);
            await _context.SaveChangesAsync(ct);
            
            _logger.LogInformation("Created {EntityType} with ID {Id}", typeof(T).Name, entity.Id);
            return Result<Guid>.Success(entity.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create {EntityType}", typeof(T).Name);
            return Result<Guid>.Failure($"Error creating {typeof(T).Name}: {ex.Message}");
        }
    }

    public async Task<Result<Guid>> UpdateAsync(T entity, CancellationToken ct = default)
    {
        try
        {
            // The stored row is loaded and tracked so that SetValues below writes onto it; a
            // soft-deleted match counts as not found, so such a row cannot be changed through this
            // method.
            var existing = await _context.Set<T>()
                .Where(e => e.Id == entity.Id && e.DeletedAt == null)
                .FirstOrDefaultAsync(ct);

            if (existing == null)
                return Result<Guid>.Failure($"{typeof(T).Name} not found");

            // The timestamp is set on the incoming entity rather than the stored one, because
            // SetValues copies it across with the other scalars.
            entity.UpdatedAt = DateTime.UtcNow;
            entity.CreatedAt = existing.CreatedAt;
            
            // Every mapped scalar of the incoming entity replaces the stored value, so the values
            // the caller passes in overwrite what is stored; CreatedAt is copied from the stored
            // row above, so it is kept.
            _context.Entry(existing).CurrentValues.SetValues(entity);
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation("Updated {EntityType} with ID {Id}", typeof(T).Name, entity.Id);
            return Result<Guid>.Success(entity.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update {EntityType} with ID {Id}", typeof(T).Name, entity.Id);
            return Result<Guid>.Failure($"Error updating {typeof(T).Name}: {ex.Message}");
        }
    }

    public async Task<Result<bool>> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            var entity = await _context.Set<T>()
                .Where(e => e.Id == id && e.DeletedAt == null)
                .FirstOrDefaultAsync(ct);

            if (entity == null)
                return Result<bool>.Failure($"{typeof(T).Name} not found");

            // Deletion only sets DeletedAt; the row stays in the table, and every query in this
            // class skips it from then on.
            entity.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation("Deleted {EntityType} with ID {Id}", typeof(T).Name, id);
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete {EntityType} with ID {Id}", typeof(T).Name, id);
            return Result<bool>.Failure($"Error deleting {typeof(T).Name}: {ex.Message}");
        }
    }

    public async Task<Result<int>> ReorderAsync(List<Guid> orderedIds, CancellationToken ct = default)
    {
        try
        {
            // Ids that are unknown or soft-deleted drop out of this list and are skipped in the
            // loop below without failing the call.
            var entities = await _context.Set<T>()
                .Where(e => orderedIds.Contains(e.Id) && e.DeletedAt == null)
                .ToListAsync(ct);

            // Use reflection to set SortOrder if it exists
            for (int i = 0; i < orderedIds.Count; i++)
            {
                // Positions follow the caller's list and are one-based. For ids [a, b, c], a gets
                // 1, b gets 2 and c gets 3; a missing b still leaves c at 3. A duplicated id ends
                // up with its last position.
                var entity = entities.FirstOrDefault(e => e.Id == orderedIds[i]);
                if (entity != null)
                {
                    // For types without a writable SortOrder property nothing is modified, so the
                    // save below writes no rows and reports zero.
                    var sortOrderProp = typeof(T).GetProperty("SortOrder");
                    if (sortOrderProp != null && sortOrderProp.CanWrite)
                    {
                        sortOrderProp.SetValue(entity, i + 1);
                        entity.UpdatedAt = DateTime.UtcNow;
                    }
                }
            }

            // The returned count is the number of rows EF Core wrote, which can differ from the
            // number of ids passed in.
            var count = await _context.SaveChangesAsync(ct);
            _logger.LogInformation("Reordered {Count} {EntityType} items", count, typeof(T).Name);
            return Result<int>.Success(count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reorder {EntityType}", typeof(T).Name);
            return Result<int>.Failure($"Error reordering {typeof(T).Name}: {ex.Message}");
        }
    }
}
