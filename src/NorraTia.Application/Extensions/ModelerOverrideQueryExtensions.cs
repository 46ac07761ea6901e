using NorraTia.SharedKernel;

namespace NorraTia.Application.Extensions;

/// <summary>
/// LINQ helpers for reading modeler overrides on behalf of a tenant.
///
/// Rows with a null OrganizationId are platform rows; rows with an
/// OrganizationId belong to that tenant. A tenant sees its own rows and
/// the platform rows, never another tenant's rows.
/// </summary>
public static class ModelerOverrideQueryExtensions
{
    /// <summary>
    /// Filter an IQueryable to the tenant's rows plus platform rows,
    /// with tenant rows ordered first.
    /// </summary>
    public static IQueryable<T> VisibleToTenant<T>(this IQueryable<T> source, Guid? tenantId)
        where T : IModelerOverrideEntity
    {
        // This throws at call time, because the returned query is deferred.
        ArgumentNullException.ThrowIfNull(source);

        // Sorting on a bool puts true first, so tenant rows come before platform rows. Order
        // within each group is left to the provider. A null tenantId yields only platform rows.
        return source
            .Where(o => o.OrganizationId == null || o.OrganizationId == tenantId)
            .OrderByDescending(o => o.OrganizationId != null);
    }

    /// <summary>
    /// Filter an in-memory enumerable to the tenant's rows plus platform
    /// rows, with tenant rows ordered first.
    /// </summary>
    public static IEnumerable<T> VisibleToTenant<T>(this IEnumerable<T> source, Guid? tenantId)
        where T : IModelerOverrideEntity
    {
        ArgumentNullException.ThrowIfNull(source);

        // LINQ to Objects sorting is stable, so rows keep their source order within the tenant
        // group and within the platform group.
        return source
            .Where(o => o.OrganizationId is null || o.OrganizationId == tenantId)
            .OrderByDescending(o => o.OrganizationId != null);
    }

    /// <summary>
    /// Given tenant rows and platform rows, return one row per key with
    /// the tenant row winning over the platform row. Rows of other
    /// tenants are dropped.
    /// </summary>
    public static IEnumerable<T> PreferTenantOverGlobal<T, TKey>(
        this IEnumerable<T> source,
        Guid? tenantId,
        Func<T, TKey> keySelector)
        where T : IModelerOverrideEntity
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(keySelector);

        // Each key keeps one row. If a tenant row exists it wins; otherwise the first platform row
        // is kept. When several tenant rows share a key, the earliest one in the source wins
        // because the ordering is stable. Groups come out in the order their keys first appear.
        return source
            .Where(o => o.OrganizationId is null || o.OrganizationId == tenantId)
            .GroupBy(keySelector)
            .Select(g => g.OrderByDescending(o => o.OrganizationId != null).First());
    }
}
