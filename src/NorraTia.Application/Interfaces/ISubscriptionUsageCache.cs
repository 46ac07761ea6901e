namespace NorraTia.Application.Interfaces;

/// <summary>
/// Thread-safe, in-process cache for SubscriptionEnforcementService queries
/// (item/photo/team counts, per-feature usage) to avoid repeated COUNT hits
/// on the same handler invocation or burst of concurrent requests per tenant.
/// </summary>
public interface ISubscriptionUsageCache
{
    /// <summary>
    /// Returns null when the entry is missing or expired; a cached zero is a real count, not a
    /// miss.
    /// </summary>
    int? TryGet(string key, Guid organizationId);
    /// <summary>
    /// Entries are keyed by the counter name together with the organization, so the same key never
    /// mixes tenants.
    /// </summary>
    void Set(string key, Guid organizationId, int value, TimeSpan ttl);

    /// <summary>
    /// Drop a single counter, e.g. after this process created or deleted the
    /// row backing it (item/photo/member) so the next read is fresh.
    /// </summary>
    void Invalidate(string key, Guid organizationId);

    /// <summary>
    /// Drop every cached counter for a tenant, e.g. after a plan upgrade or
    /// downgrade that could change what limits/feature flags apply.
    /// </summary>
    void InvalidateOrganization(Guid organizationId);
}
