/*
 * Gives code that holds only IApplicationDbContext access to EF Core's Set and Entry by casting to
 * DbContext at runtime. Both methods throw InvalidOperationException when the implementation is
 * not a DbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using NorraTia.Application.Common;

namespace NorraTia.Application.Extensions;

internal static class ApplicationDbContextExtensions
{
    public static DbSet<T> Set<T>(this IApplicationDbContext context) where T : class
    {
        if (context is not DbContext dbContext)
            throw new InvalidOperationException($"Cannot access DbSet<{typeof(T).Name}> — IApplicationDbContext is not backed by a DbContext.");
        // EF Core throws if T is not an entity type in the model.
        return dbContext.Set<T>();
    }

    public static EntityEntry<T> Entry<T>(this IApplicationDbContext context, T entity) where T : class
    {
        if (context is not DbContext dbContext)
            throw new InvalidOperationException($"Cannot access Entry for {typeof(T).Name} — IApplicationDbContext is not backed by a DbContext.");
        // An entity the context is not tracking comes back with state Detached.
        return dbContext.Entry(entity);
    }
}
