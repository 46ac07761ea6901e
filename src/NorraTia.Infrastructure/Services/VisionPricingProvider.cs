/*
 * Resolves the vision pricing options for the current user's organization. It tries a cached or
 * stored tenant override first, then the cached or stored global configuration, and finally the
 * bound options. Configurations found in the repository are mapped into option objects and cached
 * for five minutes under per-tenant or global keys.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services;

public sealed class VisionPricingProvider : IVisionPricingProvider
{
    private readonly IOptionsMonitor<VisionPricingOptions> _options;
    private readonly IVisionPricingRepository _repo;
    private readonly ICurrentUserService _currentUser;
    private readonly IMemoryCache _cache;
    private readonly ILogger<VisionPricingProvider> _logger;

    /// <summary>
    /// The tenant key embeds the organization id, so each organization has its own cache entry.
    /// </summary>
    private const string GlobalCacheKey = "vision_pricing_global";
    private static string TenantCacheKey(Guid orgId) => $"vision_pricing_tenant_{orgId}";

    public VisionPricingProvider(
        IOptionsMonitor<VisionPricingOptions> options,
        IVisionPricingRepository repo,
        ICurrentUserService currentUser,
        IMemoryCache cache,
        ILogger<VisionPricingProvider> logger)
    {
        _options = options;
        _repo = repo;
        _currentUser = currentUser;
        _cache = cache;
        _logger = logger;
    }

    public async Task<VisionPricingOptions> GetCurrentAsync()
    {
        // Guid.Empty means there is no organization, so the tenant lookup is skipped entirely.
        Guid orgId = _currentUser.OrganizationId;

        // Tiered resolution: Tenant Cache -> DB Tenant -> Global Cache -> DB Global -> Options

        // 1. Check for tenant override in Database or Cache
        if (orgId != Guid.Empty)
        {
            // A cached null counts as a miss.
            if (_cache.TryGetValue(TenantCacheKey(orgId), out VisionPricingOptions? tenantCached) && tenantCached is not null)
                return tenantCached;

            VisionPricingConfig? tenantCfg = await _repo.GetTenantOverrideAsync(orgId);
            // A missing tenant override is not cached. Every call for such an organization queries
            // the repository before falling through to the global tiers.
            if (tenantCfg is not null)
            {
                VisionPricingOptions optionsObj = Map(tenantCfg);
                // The entry expires five minutes after it is set. Database changes made in that
                // window are not seen until it expires.
                _cache.Set(TenantCacheKey(orgId), optionsObj, TimeSpan.FromMinutes(5));
                _logger.LogDebug("Resolved tenant vision pricing override for Org {OrgId}", orgId);
                return optionsObj;
            }
        }

        // 2. Check for global configuration in Database or Cache
        if (_cache.TryGetValue(GlobalCacheKey, out VisionPricingOptions? globalCached) && globalCached is not null)
            return globalCached;

        // The global entry is shared by all organizations and has the same five-minute expiry.
        VisionPricingConfig? globalCfg = await _repo.GetGlobalAsync();
        if (globalCfg is not null)
        {
            VisionPricingOptions optionsObj = Map(globalCfg);
            _cache.Set(GlobalCacheKey, optionsObj, TimeSpan.FromMinutes(5));
            _logger.LogDebug("Resolved global vision pricing configuration");
            return optionsObj;
        }

        // 3. Fallback to appsettings options (IOptionsMonitor handles hot-reloading)
        _logger.LogDebug("Falling back to options-based vision pricing configuration");
        // The options tier is never cached, so a configuration reload takes effect immediately
        // when no database configuration exists.
        return _options.CurrentValue;
    }

    /// <summary>
    /// Builds a new options object with the five pricing fields copied from the stored
    /// configuration.
    /// </summary>
    private static VisionPricingOptions Map(VisionPricingConfig cfg)
        => new()
        {
            BasePerPhotoCents = cfg.BasePerPhotoCents,
            ConfidenceMultiplier = cfg.ConfidenceMultiplier,
            BaseConfidenceCents = cfg.BaseConfidenceCents,
            MinimumPhotoCostCents = cfg.MinimumPhotoCostCents,
            MaxPhotoCostCents = cfg.MaxPhotoCostCents
        };
}
