/*
 * Reads and changes feature flag records through the application database context, keeping a
 * five-minute in-memory cache of the full ordered list and of each flag looked up by key.
 * GetAllAsync and GetByKeyAsync check the cache first and fill it on a miss, while GetByIdAsync
 * always queries the database. The id-based write methods load the flag through GetByIdAsync,
 * change it through the entity's own methods, save, and then call InvalidateCache, as CreateAsync
 * also does after adding a flag. A static record of per-key cache keys lets invalidation find the
 * entries it wrote. Enabled checks use the environment name fixed at construction.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of feature flag service with caching support
/// </summary>
public class FeatureFlagService : IFeatureFlagService
{
    private readonly IApplicationDbContext _dbContext;
    private readonly IMemoryCache _cache;
    private readonly ILogger<FeatureFlagService> _logger;
    /// <summary>
    /// Fixed once in the constructor, so every IsEnabled check made by this instance evaluates
    /// against the same environment name.
    /// </summary>
    private readonly string _currentEnvironment;
    private const string CacheKeyAll = "FeatureFlags_All";
    private const string CacheKeyPrefix = "FeatureFlag_";
    /// <summary>
    /// Static, so it is shared by every instance of the service; it is used as a set of the per-key
    /// cache keys written so far, because IMemoryCache cannot list its keys, and the byte value
    /// carries no meaning.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _cachedKeyEntries = new();
    /// <summary>
    /// Passed as a TimeSpan to Set, this is an expiry counted from the moment of caching, not a
    /// sliding one.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    public FeatureFlagService(
        IApplicationDbContext dbContext,
        IMemoryCache cache,
        ILogger<FeatureFlagService> logger,
        IHostEnvironmentAccessor environmentAccessor)
    {
        _dbContext = dbContext;
        _cache = cache;
        _logger = logger;
        // A null environment name falls back to "Production", so flags are then evaluated as they
        // would be for production.
        _currentEnvironment = environmentAccessor.EnvironmentName ?? "Production";
    }

    public async Task<IReadOnlyList<FeatureFlag>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Check cache first
        if (_cache.TryGetValue(CacheKeyAll, out IReadOnlyList<FeatureFlag>? cachedFlags) && cachedFlags != null)
        {
            _logger.LogDebug("Returning {Count} cached feature flags", cachedFlags.Count);
            return cachedFlags;
        }

        _logger.LogInformation("Querying FeatureFlags from database...");

        // The catch only logs and rethrows, so callers still get the exception and nothing is
        // cached when the query fails.
        try
        {
            // IgnoreQueryFilters() bypasses tenant filter since FeatureFlags are system-level
            var flags = await _dbContext.FeatureFlags
                .IgnoreQueryFilters()
                .Where(f => f.DeletedAt == null)
                .OrderBy(f => f.Category)
                .ThenBy(f => f.Name)
                .ToListAsync(cancellationToken);

            // Soft-deleted rows are excluded above and the list is ordered by category then name,
            // so cached callers get the same order.
            _logger.LogInformation("Retrieved {Count} feature flags from database", flags.Count);

            // Cache the result
            _cache.Set<IReadOnlyList<FeatureFlag>>(CacheKeyAll, flags, CacheDuration);

            return flags;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying FeatureFlags from database");
            throw;
        }
    }

    public async Task<IReadOnlyList<FeatureFlag>> GetByCategoryAsync(string category, CancellationToken cancellationToken = default)
    {
        // Filters the cached full list rather than querying, so category reads cost no database
        // trip while the list is cached; the match ignores case, and an unknown category gives an
        // empty list.
        return (await GetAllAsync(cancellationToken))
            .Where(f => f.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public async Task<FeatureFlag?> GetByKeyAsync(string key, CancellationToken cancellationToken = default)
    {
        // For example, key "Marketplace" is cached under "FeatureFlag_Marketplace"; the key is
        // compared as given, so keys differing only in case get separate entries.
        var cacheKey = CacheKeyPrefix + key;
        
        if (_cache.TryGetValue(cacheKey, out FeatureFlag? cachedFlag))
        {
            return cachedFlag;
        }

        var flag = await _dbContext.FeatureFlags
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(f => f.Key == key && f.DeletedAt == null, cancellationToken);

        // Only found flags are cached, so a lookup for a missing or soft-deleted key goes to the
        // database every time.
        if (flag != null)
        {
            _cache.Set(cacheKey, flag, CacheDuration);
            // Recording the cache key here is what lets InvalidateCache remove this entry later;
            // without it the stale flag would live until it expired.
            _cachedKeyEntries[cacheKey] = 0;
        }

        return flag;
    }

    public async Task<FeatureFlag?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Not cached, so write methods always start from the stored row; they rely on the returned
        // entity being tracked by the context so that SaveChangesAsync persists their edits.
        return await _dbContext.FeatureFlags
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(f => f.Id == id && f.DeletedAt == null, cancellationToken);
    }

    public async Task<bool> IsEnabledAsync(string key, CancellationToken cancellationToken = default)
    {
        // Reads through the per-key cache, so a change made outside this service can take up to
        // five minutes to show.
        var flag = await GetByKeyAsync(key, cancellationToken);
        if (flag == null)
        {
            _logger.LogDebug("Feature flag '{Key}' not found, returning false", key);
            return false;
        }

        // The rule for whether a flag counts as on in an environment lives in FeatureFlag, not
        // here.
        return flag.IsEnabledForEnvironment(_currentEnvironment);
    }

    public async Task<bool> IsEnabledForUserAsync(string key, Guid userId, CancellationToken cancellationToken = default)
    {
        var flag = await GetByKeyAsync(key, cancellationToken);
        if (flag == null)
        {
            _logger.LogDebug("Feature flag '{Key}' not found, returning false", key);
            return false;
        }

        // The per-user decision, including any rollout percentage, is made by the entity from the
        // user id and environment.
        return flag.IsEnabledForUser(userId, _currentEnvironment);
    }

    public async Task<FeatureFlag> CreateAsync(
        string key,
        string name,
        string description,
        bool isEnabled,
        int rolloutPercentage,
        string category,
        string environment,
        string createdBy,
        CancellationToken cancellationToken = default)
    {
        // Check if key already exists
        var existing = await GetByKeyAsync(key, cancellationToken);
        // Soft-deleted flags are not found by GetByKeyAsync, so a deleted key can be created again
        // as a new row.
        if (existing != null)
        {
            throw new InvalidOperationException($"Feature flag with key '{key}' already exists");
        }

        // Any checks on the arguments, such as the rollout percentage range, are left to
        // FeatureFlag.Create.
        var flag = FeatureFlag.Create(key, name, description, isEnabled, rolloutPercentage, category, environment, createdBy);

        _dbContext.FeatureFlags.Add(flag);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Runs only after the save succeeds; if SaveChangesAsync throws, the cache keeps its
        // previous entries.
        InvalidateCache();

        _logger.LogInformation("Created feature flag '{Key}' by {CreatedBy}", key, createdBy);
        return flag;
    }

    public async Task<FeatureFlag> UpdateAsync(
        Guid id,
        string name,
        string description,
        string category,
        string updatedBy,
        CancellationToken cancellationToken = default)
    {
        // A missing or soft-deleted id throws InvalidOperationException before anything is
        // changed.
        var flag = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"Feature flag with ID '{id}' not found");

        flag.Update(name, description, category, updatedBy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogInformation("Updated feature flag '{Key}' by {UpdatedBy}", flag.Key, updatedBy);
        return flag;
    }

    public async Task<FeatureFlag> ToggleAsync(Guid id, string updatedBy, CancellationToken cancellationToken = default)
    {
        var flag = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"Feature flag with ID '{id}' not found");

        // Toggle flips the entity's current state, so two calls in a row bring the flag back to
        // where it started.
        flag.Toggle(updatedBy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        InvalidateCache();

        _logger.LogInformation("Toggled feature flag '{Key}' to {IsEnabled} by {UpdatedBy}", flag.Key, flag.IsEnabled, updatedBy);
        return flag;
    }

    public async Task<FeatureFlag> EnableAsync(Guid id, string updatedBy, CancellationToken cancellationToken = default)
    {
        var flag = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"Feature flag with ID '{id}' not found");

        flag.Enable(updatedBy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogInformation("Enabled feature flag '{Key}' by {UpdatedBy}", flag.Key, updatedBy);
        return flag;
    }

    public async Task<FeatureFlag> DisableAsync(Guid id, string updatedBy, CancellationToken cancellationToken = default)
    {
        var flag = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"Feature flag with ID '{id}' not found");

        flag.Disable(updatedBy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogInformation("Disabled feature flag '{Key}' by {UpdatedBy}", flag.Key, updatedBy);
        return flag;
    }

    public async Task<FeatureFlag> SetRolloutPercentageAsync(Guid id, int percentage, string updatedBy, CancellationToken cancellationToken = default)
    {
        var flag = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"Feature flag with ID '{id}' not found");

        // Validation of the percentage is left to the entity method.
        flag.SetRolloutPercentage(percentage, updatedBy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogInformation("Set rollout percentage for '{Key}' to {Percentage}% by {UpdatedBy}", flag.Key, percentage, updatedBy);
        return flag;
    }

    public async Task<FeatureFlag> SetEnvironmentAsync(Guid id, string environment, string updatedBy, CancellationToken cancellationToken = default)
    {
        var flag = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"Feature flag with ID '{id}' not found");

        // The environment string is passed through unchecked; how it is matched is decided by the
        // entity.
        flag.SetEnvironment(environment, updatedBy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogInformation("Set environment for '{Key}' to {Environment} by {UpdatedBy}", flag.Key, environment, updatedBy);
        return flag;
    }

    public async Task DeleteAsync(Guid id, string deletedBy, CancellationToken cancellationToken = default)
    {
        var flag = await GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException($"Feature flag with ID '{id}' not found");

        // The row stays in the table; every query in this service filters on DeletedAt being null,
        // so the flag vanishes from reads, and deleting the same id again throws because
        // GetByIdAsync no longer finds it.
        flag.DeletedAt = DateTime.UtcNow; // Soft delete
        flag.DeletedBy = deletedBy;
        await _dbContext.SaveChangesAsync(cancellationToken);

        InvalidateCache();
        _logger.LogWarning("Deleted feature flag '{Key}' by {DeletedBy}", flag.Key, deletedBy);
    }

    /// <summary>
    /// Public so it can also be called directly; it clears only this process's memory cache, not
    /// the database.
    /// </summary>
    public void InvalidateCache()
    {
        // The full-list entry and every per-key entry written by GetByKeyAsync are removed, so
        // the next lookup reads the current state from the database.
        _cache.Remove(CacheKeyAll);
        // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside the loop is
        // allowed; a key added after the snapshot is taken stays cached until the next
        // invalidation or its expiry.
        foreach (var entryKey in _cachedKeyEntries.Keys)
        {
            _cache.Remove(entryKey);
            // Dropping the record as well keeps the tracking set from growing with keys whose
            // cache entries are already gone.
            _cachedKeyEntries.TryRemove(entryKey, out _);
        }
        _logger.LogDebug("Feature flag cache invalidated");
    }

    /// <summary>
    /// Seeds default feature flags if they don't exist.
    /// Called on application startup to ensure required flags are present.
    /// </summary>
    public async Task SeedDefaultFlagsAsync(string createdBy, CancellationToken cancellationToken = default)
    {
        // Each tuple carries the values for one flag; environment and rollout are not listed here
        // because they are fixed in the loop below.
        var defaultFlags = new[]
        {
            (Key: "StripePayments", Name: "Stripe Payments", Description: "Controls whether Stripe payments are enabled", IsEnabled: true, Category: "Core"),
            (Key: "QuotaEnforcement", Name: "Quota Enforcement", Description: "Controls whether quota enforcement is active (item limits, user limits)", IsEnabled: true, Category: "System"),
            (Key: "SocialLogin", Name: "Social Login", Description: "Controls whether social login providers are enabled (Google, Facebook, Microsoft)", IsEnabled: false, Category: "Core"),
            (Key: "FullApplicationAccess", Name: "Full Application Access", Description: "Controls whether the full application features are available", IsEnabled: true, Category: "Core"),
            (Key: "VisionDemoDebug", Name: "Vision Demo Debug", Description: "Controls whether Vision Demo page shows debug block (dev only)", IsEnabled: false, Category: "System"),
            (Key: "PrototypeMatching", Name: "Prototype Matching", Description: "Controls whether prototype matching feature is available", IsEnabled: false, Category: "Beta"),
            (Key: "Marketplace", Name: "Marketplace", Description: "Controls whether marketplace features are enabled (buy/sell)", IsEnabled: true, Category: "Beta"),
            (Key: "MarketplaceEnabled", Name: "Marketplace Enabled", Description: "Controls marketplace access globally", IsEnabled: true, Category: "Core"),
            (Key: "Operations", Name: "Operations", Description: "Controls whether Operations gaming features are visible", IsEnabled: true, Category: "Core"),
            (Key: "MaintenanceMode", Name: "Maintenance Mode", Description: "When enabled, shows maintenance page to all users", IsEnabled: false, Category: "System"),
            // REQ-CREDIT-0001: Credit metering feature flag
            (Key: "CreditMeteringEnabled", Name: "Credit Metering Enabled", Description: "When enabled, billable commands check and deduct credits. Disable to allow operations without credit enforcement.", IsEnabled: false, Category: "System"),
            // Settlement accrual is dark-shipped (inert default).
            (Key: "SettlementAccrual", Name: "Settlement Accrual", Description: "REQ-RC-OE-013 P4c: when enabled, the OE settlement engine accrues per-diem/mileage pressure on routed legs into Drafted ISS batches. Off = inert.", IsEnabled: false, Category: "System"),
            (Key: "SettlementLedger", Name: "Settlement Ledger", Description: "REQ-RC-OE-013 P4d: when enabled, the clearing flow writes hash-chained, dual-signed verifiable-ledger entries at Clear() (sp_getapplock-serialized, atomic with status + netting). Off = inert. Independent of, and checked in addition to, SettlementAccrual.", IsEnabled: false, Category: "System"),
            // The global demand engine (AdvanceDay) is wired into the daily job behind this flag
            // (off by default).
            (Key: "DemandEngine", Name: "Demand Engine", Description: "REQ-RC-OP-0005 (#313): when enabled, the daily job runs the global demand engine (AdvanceDay) per sim-day. Off = inert.", IsEnabled: false, Category: "System")
        };

        // Runs one key at a time, so the flags are created in the order they appear in the array.
        foreach (var (key, name, description, isEnabled, category) in defaultFlags)
        {
            // Existing flags are left exactly as stored, so running the seed again never resets a
            // flag an operator has changed, and a second run creates nothing.
            var existing = await GetByKeyAsync(key, cancellationToken);
            if (existing == null)
            {
                // Rollout is 100 for a flag seeded as enabled and 0 otherwise, with environment
                // "All"; CreateAsync checks the key again and clears the cache after each flag it
                // adds.
                await CreateAsync(key, name, description, isEnabled, isEnabled ? 100 : 0, category, "All", createdBy, cancellationToken);
                _logger.LogInformation("Seeded default feature flag: {Key}", key);
            }
        }
    }
}

/// <summary>
/// Interface for accessing host environment information.
/// Defined in Infrastructure to avoid Application layer dependency on IHostEnvironment.
/// </summary>
public interface IHostEnvironmentAccessor
{
    /// <summary>
    /// Gets the current environment name (e.g., "Development", "Staging", "Production").
    /// </summary>
    string EnvironmentName { get; }
}

/// <summary>
/// Default implementation of IHostEnvironmentAccessor.
/// </summary>
public class HostEnvironmentAccessor : IHostEnvironmentAccessor
{
    /// <summary>
    /// Read once from the host environment when this accessor is built and never changed
    /// afterwards.
    /// </summary>
    public string EnvironmentName { get; }

    public HostEnvironmentAccessor(Microsoft.Extensions.Hosting.IHostEnvironment hostEnvironment)
    {
        EnvironmentName = hostEnvironment.EnvironmentName;
    }
}
