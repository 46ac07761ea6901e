namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Interface for queries that support caching.
/// Implement this interface to enable automatic caching for query results.
/// </summary>
public interface ICacheableQuery
{
    /// <summary>
    /// Gets the cache key prefix for this query.
    /// The full cache key will be generated from this prefix and the query parameters.
    /// </summary>
    string CacheKeyPrefix { get; }

    /// <summary>
    /// Gets the cache duration for in-memory cache.
    /// </summary>
    TimeSpan MemoryCacheDuration { get; }

    /// <summary>
    /// Gets whether to use distributed cache (Redis).
    /// </summary>
    bool UseDistributedCache { get; }

    /// <summary>
    /// Gets the cache duration for distributed cache (Redis).
    /// </summary>
    TimeSpan DistributedCacheDuration { get; }
}
