/*
 * Keys are strings, values are generic and expiration is optional. RemoveByPatternAsync removes
 * entries in bulk by key pattern.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for Redis-based caching with automatic serialization
/// </summary>
public interface ICacheService
{
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default);
    Task SetAsync<T>(string key, T value, TimeSpan? expiration = null, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);
    Task RemoveAsync(string key, CancellationToken cancellationToken = default);
    Task RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an async factory for the value, with the same optional expiration as SetAsync.
    /// </summary>
    Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> factory, TimeSpan? expiration = null, CancellationToken cancellationToken = default);
}
