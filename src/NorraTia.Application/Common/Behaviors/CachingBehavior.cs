using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Serves <see cref="ICacheableQuery"/> results from the in-memory cache, then (when the query
/// asks for it) from the distributed cache, and runs the handler only on a miss. The key is the
/// query type, the caller's tenant, its prefix and its serialized parameters, so one organization
/// never gets another's cached result.
/// </summary>
public class CachingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IMemoryCache _memoryCache;
    private readonly IDistributedCache _distributedCache;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CachingBehavior<TRequest, TResponse>> _logger;

    public CachingBehavior(
        IMemoryCache memoryCache,
        IDistributedCache distributedCache,
        ITenantService tenantService,
        ILogger<CachingBehavior<TRequest, TResponse>> logger)
    {
        _memoryCache = memoryCache;
        _distributedCache = distributedCache;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        if (request is not ICacheableQuery cacheable)
        {
            return await next();
        }

        var cacheKey = $"{typeof(TRequest).FullName}:{_tenantService.CurrentTenantId}:{cacheable.CacheKeyPrefix}:{JsonSerializer.Serialize(request)}";

        if (_memoryCache.TryGetValue(cacheKey, out TResponse? cached) && cached is not null)
        {
            return cached;
        }

        if (cacheable.UseDistributedCache)
        {
            var bytes = await _distributedCache.GetAsync(cacheKey, cancellationToken);
            if (bytes is not null)
            {
                var stored = JsonSerializer.Deserialize<TResponse>(bytes);
                if (stored is not null)
                {
                    _memoryCache.Set(cacheKey, stored, cacheable.MemoryCacheDuration);
                    return stored;
                }
            }
        }

        var response = await next();

        _memoryCache.Set(cacheKey, response, cacheable.MemoryCacheDuration);
        if (cacheable.UseDistributedCache)
        {
            try
            {
                await _distributedCache.SetAsync(
                    cacheKey,
                    JsonSerializer.SerializeToUtf8Bytes(response),
                    new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = cacheable.DistributedCacheDuration },
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // A cache write failure never fails the query that already ran.
                _logger.LogWarning(ex, "Failed to cache {RequestName}", typeof(TRequest).Name);
            }
        }

        return response;
    }
}

/// <summary>
/// Base class for queries whose results are cached by <see cref="CachingBehavior{TRequest,TResponse}"/>.
/// </summary>
public abstract class CacheableQuery<TResponse> : NorraTia.SharedKernel.IQuery<TResponse>, ICacheableQuery
{
    public abstract string CacheKeyPrefix { get; }
    public virtual TimeSpan MemoryCacheDuration => TimeSpan.FromMinutes(5);
    public virtual bool UseDistributedCache => true;
    public virtual TimeSpan DistributedCacheDuration => TimeSpan.FromMinutes(30);
}
