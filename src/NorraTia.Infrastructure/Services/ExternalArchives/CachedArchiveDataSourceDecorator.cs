/*
 * Wraps another IArchiveDataSource and puts a cache in front of its search, item and image
 * lookups, while identity properties and availability checks pass straight through. Each lookup
 * builds a key from the wrapped source and its parameters and returns a cached value when one is
 * found. On a miss it calls the inner source and stores non-empty results for
 * CacheDurationMinutes. Empty searches, empty image lists and missing items are never stored, so
 * they go to the inner source again on every call.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

public class CachedArchiveDataSourceDecorator : IArchiveDataSource
{
    private readonly IArchiveDataSource _inner;
    private readonly ICacheService _cacheService;
    private readonly ExternalArchiveOptions _options;
    private readonly ILogger<CachedArchiveDataSourceDecorator> _logger;

    /// <summary>
    /// Every key starts with this prefix followed by the inner source's enum name, which keeps
    /// entries from different sources apart.
    /// </summary>
    private const string CacheKeyPrefix = "archive:";

    public string SourceName => _inner.SourceName;
    public string SourceUrl => _inner.SourceUrl;
    public ExternalArchiveSource Source => _inner.Source;
    public ArchiveRegion Region => _inner.Region;
    public bool RequiresApiKey => _inner.RequiresApiKey;

    public CachedArchiveDataSourceDecorator(
        IArchiveDataSource inner,
        ICacheService cacheService,
        IOptions<ExternalArchiveOptions> options,
        ILogger<CachedArchiveDataSourceDecorator> logger)
    {
        _inner = inner;
        _cacheService = cacheService;
        _options = options.Value;
        _logger = logger;
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Don't cache availability checks — need fresh status
        return _inner.IsAvailableAsync(cancellationToken);
    }

    public async Task<ArchiveSearchResult> SearchAsync(ArchiveSearchRequest request, CancellationToken cancellationToken = default)
    {
        var cacheKey = BuildSearchCacheKey(request);

        var cached = await _cacheService.GetAsync<ArchiveSearchResult>(cacheKey, cancellationToken);
        if (cached != null)
        {
            _logger.LogDebug("Cache hit for archive search: {Key}", cacheKey);
            // A cache hit is marked by prefixing Notes on the returned object; a null Notes
            // becomes just the prefix.
            cached.Notes = "[Cached] " + cached.Notes;
            return cached;
        }

        var result = await _inner.SearchAsync(request, cancellationToken);

        // Cache results if there is data
        if (result.Items.Count > 0)
        {
            // Results with no items, such as error or not-configured results that carry only
            // Notes, are not stored, so the next call tries the inner source again.
            var ttl = TimeSpan.FromMinutes(_options.CacheDurationMinutes);
            await _cacheService.SetAsync(cacheKey, result, ttl, cancellationToken);
            _logger.LogDebug("Cached archive search result: {Key} for {Ttl}", cacheKey, ttl);
        }

        return result;
    }

    public async Task<ArchiveItem?> GetItemAsync(string externalId, CancellationToken cancellationToken = default)
    {
        // The external id goes into the key as given, with no case or space normalization.
        var cacheKey = $"{CacheKeyPrefix}{Source}:item:{externalId}";

        var cached = await _cacheService.GetAsync<ArchiveItem>(cacheKey, cancellationToken);
        if (cached != null)
        {
            _logger.LogDebug("Cache hit for archive item: {Key}", cacheKey);
            return cached;
        }

        var result = await _inner.GetItemAsync(externalId, cancellationToken);

        if (result != null)
        {
            var ttl = TimeSpan.FromMinutes(_options.CacheDurationMinutes);
            await _cacheService.SetAsync(cacheKey, result, ttl, cancellationToken);
        }

        return result;
    }

    public async Task<List<ArchiveImageReference>> GetImagesAsync(string query, int limit = 10, bool onlyPermissive = true, CancellationToken cancellationToken = default)
    {
        // The query is used verbatim here, unlike search keys, which lower-case it. Limit and the
        // permissive flag are part of the key because they change the result.
        var cacheKey = $"{CacheKeyPrefix}{Source}:images:{query}:lim{limit}:perm{onlyPermissive}";

        var cached = await _cacheService.GetAsync<List<ArchiveImageReference>>(cacheKey, cancellationToken);
        if (cached != null)
        {
            _logger.LogDebug("Cache hit for archive images: {Key}", cacheKey);
            return cached;
        }

        var result = await _inner.GetImagesAsync(query, limit, onlyPermissive, cancellationToken);

        if (result.Count > 0)
        {
            var ttl = TimeSpan.FromMinutes(_options.CacheDurationMinutes);
            await _cacheService.SetAsync(cacheKey, result, ttl, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Joins the lower-cased query (spaces become underscores), page and limit with colons, then
    /// adds a tag for each optional filter that is set. For example, query "Old Mill", page 1,
    /// limit 20 with permissive licenses on a DPLA source gives
    /// archive:DPLA:search:old_mill:p1:l20:perm. Filters that are unset add no tag.
    /// </summary>
    private string BuildSearchCacheKey(ArchiveSearchRequest request)
    {
        var parts = new List<string>
        {
            CacheKeyPrefix + Source.ToString(),
            "search",
            request.Query.ToLowerInvariant().Replace(" ", "_"),
            $"p{request.Page}",
            $"l{request.Limit}"
        };

        if (request.OnlyPermissiveLicenses)
            parts.Add("perm");
        if (request.RequireImages)
            parts.Add("img");
        if (request.YearFrom.HasValue)
            parts.Add($"from{request.YearFrom}");
        if (request.YearTo.HasValue)
            parts.Add($"to{request.YearTo}");
        if (request.ContentType.HasValue)
            parts.Add($"type{request.ContentType}");

        return string.Join(":", parts);
    }
}
