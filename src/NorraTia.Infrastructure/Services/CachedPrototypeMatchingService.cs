/*
 * Wraps another prototype matching service in a cache. Each lookup for an identification system
 * builds a normalized key, then asks the cache service for a stored match or for the result of the
 * inner lookup, kept for 24 hours. Fuzzy search goes straight to the inner service with no
 * caching. Museum rosters are cached for 48 hours. A roster import first runs the inner import,
 * then removes every entry under the shared "prototype:" prefix, so matches and rosters cached
 * earlier are dropped.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

public class CachedPrototypeMatchingService : IPrototypeMatchingService
{
    private readonly IPrototypeMatchingService _innerService;
    private readonly ICacheService _cacheService;
    private readonly ILogger<CachedPrototypeMatchingService> _logger;
    /// <summary>
    /// This span applies to the eight per-system lookups; the roster read passes its own 48-hour
    /// span instead.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(24);

    /// <summary>
    /// Every key this class writes starts with this prefix, roster keys included, which is what
    /// lets one pattern removal clear them all.
    /// </summary>
    private const string CacheKeyPrefix = "prototype:";

    public CachedPrototypeMatchingService(
        IPrototypeMatchingService innerService,
        ICacheService cacheService,
        ILogger<CachedPrototypeMatchingService> logger)
    {
        // The null checks make a missing dependency fail at construction rather than on the first
        // lookup.
        _innerService = innerService ?? throw new ArgumentNullException(nameof(innerService));
        _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<PrototypeMatch?> FindPrototypeByAarAsync(string reportingMark, string roadNumber, string? modelType = null,
        CancellationToken cancellationToken = default)
    {
        // Example: reportingMark "UP", roadNumber " 1234 ", modelType null gives
        // "prototype:aar:up:1234", because the null model type adds no segment.
        var cacheKey = BuildCacheKey("aar", reportingMark, roadNumber, modelType);

        // The inner lookup sits inside the factory, so it runs only when the cache service needs a
        // value for this key; the same token goes to both the cache call and the captured inner
        // call.
        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.FindPrototypeByAarAsync(reportingMark, roadNumber, modelType, cancellationToken),
            CacheDuration,
            cancellationToken);
    }

    public async Task<PrototypeMatch?> FindPrototypeByUicAsync(string europeanVehicleNumber, string? vehicleKeeperMarking = null,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = BuildCacheKey("uic", europeanVehicleNumber, vehicleKeeperMarking);

        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.FindPrototypeByUicAsync(europeanVehicleNumber, vehicleKeeperMarking, cancellationToken),
            CacheDuration,
            cancellationToken);
    }

    public async Task<PrototypeMatch?> FindPrototypeByChineseAsync(string typePrefix, string serialNumber, string? typeName = null,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = BuildCacheKey("chinese", typePrefix, serialNumber, typeName);

        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.FindPrototypeByChineseAsync(typePrefix, serialNumber, typeName, cancellationToken),
            CacheDuration,
            cancellationToken);
    }

    public async Task<PrototypeMatch?> FindPrototypeByJapaneseAsync(string classCode, string seriesNumber, string? unitNumber = null,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = BuildCacheKey("japanese", classCode, seriesNumber, unitNumber);

        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.FindPrototypeByJapaneseAsync(classCode, seriesNumber, unitNumber, cancellationToken),
            CacheDuration,
            cancellationToken);
    }

    public async Task<PrototypeMatch?> FindPrototypeByIndianAsync(string zonalCode, string serialNumber, string? classCode = null,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = BuildCacheKey("indian", zonalCode, serialNumber, classCode);

        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.FindPrototypeByIndianAsync(zonalCode, serialNumber, classCode, cancellationToken),
            CacheDuration,
            cancellationToken);
    }

    public async Task<PrototypeMatch?> FindPrototypeByOsjdAsync(string osjdCode, string? ownerCode = null,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = BuildCacheKey("osjd", osjdCode, ownerCode);

        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.FindPrototypeByOsjdAsync(osjdCode, ownerCode, cancellationToken),
            CacheDuration,
            cancellationToken);
    }

    public async Task<PrototypeMatch?> FindPrototypeByAustralianAsync(string operatorCode, string? classNumber = null,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = BuildCacheKey("australian", operatorCode, classNumber);

        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.FindPrototypeByAustralianAsync(operatorCode, classNumber, cancellationToken),
            CacheDuration,
            cancellationToken);
    }

    public async Task<PrototypeMatch?> FindPrototypeByUrvisAsync(string universalRailVehicleId,
        CancellationToken cancellationToken = default)
    {
        // The key holds one identifier; a blank ID adds no segment, so the key is just
        // "prototype:urvis".
        var cacheKey = BuildCacheKey("urvis", universalRailVehicleId);

        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.FindPrototypeByUrvisAsync(universalRailVehicleId, cancellationToken),
            CacheDuration,
            cancellationToken);
    }

    public async Task<List<PrototypeMatch>> SearchPrototypesAsync(IdentificationSystem system, Dictionary<string, string> identifiers,
        decimal minimumConfidence = 0.70m, int maxResults = 10,
        CancellationToken cancellationToken = default)
    {
        // Note: Search results are not cached as they contain fuzzy matching results
        // which can be dynamic and context-dependent
        return await _innerService.SearchPrototypesAsync(system, identifiers, minimumConfidence, maxResults, cancellationToken);
    }

    public async Task<List<PrototypeEquipment>> GetMuseumRosterAsync(string museumSource, 
        CancellationToken cancellationToken = default)
    {
        // This key is only lowercased, not trimmed or space-replaced as BuildCacheKey does;
        // "Museum A" gives "prototype:museum:museum a", and a null source throws before the cache
        // is touched.
        var cacheKey = $"{CacheKeyPrefix}museum:{museumSource.ToLowerInvariant()}";

        return await _cacheService.GetOrSetAsync(
            cacheKey,
            async () => await _innerService.GetMuseumRosterAsync(museumSource, cancellationToken),
            TimeSpan.FromHours(48), // Museum rosters are semi-static
            cancellationToken);
    }

    public async Task<int> ImportMuseumRosterAsync(string museumSource, List<PrototypeEquipment> equipment,
        CancellationToken cancellationToken = default)
    {
        // The import runs first; if it throws, the exception propagates and no cache entries are
        // removed.
        var importResult = await _innerService.ImportMuseumRosterAsync(museumSource, equipment, cancellationToken);

        // Invalidate all prototype caches after roster import
        await InvalidateAllPrototypeCachesAsync(cancellationToken);
        
        // This logs even when invalidation failed, because the helper catches and logs its own
        // errors.
        _logger.LogInformation("📦 Invalidated all prototype caches after importing {Count} equipment from {MuseumSource}",
            importResult, museumSource);

        return importResult;
    }

    /// <summary>
    /// Builds a cache key from system name and identifiers
    /// </summary>
    private static string BuildCacheKey(string system, params string?[] identifiers)
    {
        // The builder starts with the shared prefix, so the invalidation pattern covers each key
        // built here.
        var keyBuilder = new System.Text.StringBuilder(CacheKeyPrefix);
        keyBuilder.Append(system.ToLowerInvariant());

        foreach (var identifier in identifiers)
        {
            // Null, empty or whitespace-only identifiers add no segment and no separator. Keys
            // therefore carry no positions: a blank second identifier with a third identifier "X"
            // gives the same key as second identifier "X" with no third.
            if (!string.IsNullOrWhiteSpace(identifier))
            {
                // Normalize identifier for consistent caching
                var normalized = identifier.Trim().ToLowerInvariant().Replace(" ", "_");
                // Example: " Class  A1 " is trimmed, lowercased, and each space becomes an
                // underscore, giving ":class__a1"; other whitespace such as tabs is left in place.
                keyBuilder.Append(":");
                keyBuilder.Append(normalized);
            }
        }

        return keyBuilder.ToString();
    }

    /// <summary>
    /// Invalidates all prototype caches
    /// </summary>
    private async Task InvalidateAllPrototypeCachesAsync(CancellationToken cancellationToken)
    {
        // Errors are caught so the import still returns its count; entries that were not removed
        // stay until their own expiry.
        try
        {
            // Remove all prototype cache entries by pattern
            // Pattern: prototype:*
            await _cacheService.RemoveByPatternAsync($"{CacheKeyPrefix}*", cancellationToken);
            
            // The pattern string is rebuilt here only for the log message; it matches the one
            // passed to RemoveByPatternAsync.
            _logger.LogInformation("🧹 Cleared all prototype caches (pattern: {Pattern})", $"{CacheKeyPrefix}*");
        }
        catch (Exception ex)
        {
            // Stale lookups and rosters may be served for up to 24 or 48 hours after a failed
            // invalidation.
            _logger.LogError(ex, "Failed to invalidate prototype caches - may return stale data until expiration");
        }
    }
}
