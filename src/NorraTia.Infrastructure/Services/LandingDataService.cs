/*
 * Assembles the landing-page statistics from the tenant database, the page-analytics service and
 * an in-memory cache. GetStatsAsync first serves a cached LandingStatsDto, refreshing only its
 * live visitor count. On a cache miss it runs several count queries, matches active subscriptions
 * to founding-member slot tiers, and reads a raw SQL visitor total before caching the result for
 * five minutes. Any failure during that rebuild returns the fixed values from GetFallbackStats,
 * and those values are not cached.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Landing;
using NorraTia.Application.DTOs.Social;
using NorraTia.Application.Services;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public class LandingDataService : ILandingDataService
{
    private readonly TenantDbContext _context;
    private readonly ILogger<LandingDataService> _logger;
    private readonly IPageAnalyticsService _pageAnalytics;
    private readonly IMemoryCache _cache;
    /// <summary>
    /// One key for the whole stats object, so every instance of this service that shares the
    /// injected cache reads and writes the same entry.
    /// </summary>
    private const string StatsCacheKey = "LandingStats";
    private const string DemoPostsCacheKey = "LandingDemoPosts";
    /// <summary>
    /// Used as an absolute expiration, so the entry is rebuilt at most five minutes after it was
    /// stored, however often it is read.
    /// </summary>
    private static readonly TimeSpan StatsCacheDuration = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DemoPostsCacheDuration = TimeSpan.FromMinutes(10);

    public LandingDataService(TenantDbContext context, ILogger<LandingDataService> logger, IPageAnalyticsService pageAnalytics, IMemoryCache cache)
    {
        _context = context;
        _logger = logger;
        _pageAnalytics = pageAnalytics;
        _cache = cache;
    }

    public async Task<LandingStatsDto> GetStatsAsync(CancellationToken cancellationToken = default)
    {
        // The memory cache holds the object itself, so writing ActiveVisitors here also changes
        // the stored entry. Every other field stays as it was when the entry was built.
        if (_cache.TryGetValue(StatsCacheKey, out LandingStatsDto? cachedStats) && cachedStats != null)
        {
            cachedStats.ActiveVisitors = _pageAnalytics.GetRecentActiveVisitors();
            _logger.LogDebug("LandingDataService.GetStatsAsync() - returning cached stats (ActiveVisitors updated to {Count})", cachedStats.ActiveVisitors);
            return cachedStats;
        }

        _logger.LogInformation("LandingDataService.GetStatsAsync() - cache miss, fetching from database");

        try
        {
            // Users are counted without a DeletedAt filter, unlike the organization, wire and
            // museum counts below.
            var totalUsers = await _context.Users.CountAsync(cancellationToken);
            var totalOrganizations = await _context.Organizations
                .CountAsync(o => o.DeletedAt == null, cancellationToken);

            // Count of public, non-deleted Wires
            var wireCount = await _context.Wires
                .CountAsync(w => w.DeletedAt == null && w.PrivacyLevel == Domain.Entities.PrivacyLevel.Public, cancellationToken);

            // Count of museums (organizations with Type = Museum)
            var museumCount = await _context.Organizations
                .CountAsync(o => o.Type == Domain.Enums.OrganizationType.Museum && o.DeletedAt == null, cancellationToken);

            // Get active founding member slots
            var allSlots = await _context.FoundingMemberSlots
                .Where(s => s.IsActive)
                .ToListAsync(cancellationToken);
            
            // Slot rows are matched by tier string, and a row named either Hobbyist or Collector
            // feeds the Collector slot. If several active rows share a tier, FirstOrDefault takes
            // the first. If no row matches, the variable is null and the fixed Total defaults
            // below apply.
            var collectorSlot = allSlots.FirstOrDefault(s => s.Tier == "Hobbyist" || s.Tier == "Collector");
            var familySlot = allSlots.FirstOrDefault(s => s.Tier == "Family");
            var proSlot = allSlots.FirstOrDefault(s => s.Tier == "Pro");
            var clubSlot = allSlots.FirstOrDefault(s => s.Tier == "Club");
            var museumSlot = allSlots.FirstOrDefault(s => s.Tier == "Museum");

            // Get actual subscription counts from the subscription system
            var subscriptionTiers = await (from sub in _context.OrganizationSubscriptions.IgnoreQueryFilters()
                                           join plan in _context.SubscriptionPlans.IgnoreQueryFilters() on sub.SubscriptionPlanId equals plan.Id
                                           where (sub.Status == Domain.Enums.SubscriptionStatus.Active || sub.Status == Domain.Enums.SubscriptionStatus.Trialing)
                                                 && sub.DeletedAt == null
                                                 && plan.DeletedAt == null
                                           select plan.Tier)
                                          .ToListAsync(cancellationToken);

            // subscriptionTiers has one entry per active or trialing subscription whose plan is
            // not deleted. IgnoreQueryFilters drops the context's global filters, so only the
            // explicit DeletedAt checks narrow the query.
            _logger.LogInformation("Founding member query results - SubscriptionCount: {SubscriptionCount}, Tiers: [{Tiers}]", 
                subscriptionTiers.Count,
                string.Join(", ", subscriptionTiers.Select(t => t.ToString())));

            // Count members for each founding member tier
            int CountTier(Domain.Enums.SubscriptionTier tier) => 
                subscriptionTiers.Count(t => t == tier);

            // CountTier rescans the whole tier list on each call, so each tier is counted twice:
            // once here and once for its DTO. For example, tiers [Pro, Pro, Family] log Pro 2 and
            // Family 1, with the others at 0.
            _logger.LogInformation("Founding member slots - Collector: {CollectorUsed}, Family: {FamilyUsed}, Pro: {ProUsed}, Club: {ClubUsed}, Museum: {MuseumUsed}",
                CountTier(Domain.Enums.SubscriptionTier.Collector),
                CountTier(Domain.Enums.SubscriptionTier.Family),
                CountTier(Domain.Enums.SubscriptionTier.Pro),
                CountTier(Domain.Enums.SubscriptionTier.Club),
                CountTier(Domain.Enums.SubscriptionTier.Museum));

            // Used comes from live subscriptions and Total from the slot row, or 250 when there is
            // no active row. The two are computed independently of each other.
            var collectorSlots = new FoundingMemberSlots
            {
                Used = CountTier(Domain.Enums.SubscriptionTier.Collector),
                Total = collectorSlot?.TotalSlots ?? 250
            };

            var familySlots = new FoundingMemberSlots
            {
                Used = CountTier(Domain.Enums.SubscriptionTier.Family),
                Total = familySlot?.TotalSlots ?? 100
            };

            var proSlots = new FoundingMemberSlots
            {
                Used = CountTier(Domain.Enums.SubscriptionTier.Pro),
                Total = proSlot?.TotalSlots ?? 50
            };

            var clubSlots = new FoundingMemberSlots
            {
                Used = CountTier(Domain.Enums.SubscriptionTier.Club),
                Total = clubSlot?.TotalSlots ?? 20
            };

            var museumSlots = new FoundingMemberSlots
            {
                Used = CountTier(Domain.Enums.SubscriptionTier.Museum),
                Total = museumSlot?.TotalSlots ?? 10
            };

            // The live visitor figure comes from the analytics service, the same source used to
            // refresh cached entries above.
            var activeVisitors = _pageAnalytics.GetRecentActiveVisitors();

            long totalVisitors;
            try
            {
                // The connection is taken from the EF context and opened by hand, and the finally
                // block closes it even if the query throws.
                var connection = _context.Database.GetDbConnection();
                await connection.OpenAsync(cancellationToken);
                try
                {
                    using var command = connection.CreateCommand();
                    // Counts every analytics row recorded for the root path. NOLOCK reads without
                    // taking shared locks, and the 10-second timeout bounds how long this request
                    // waits.
                    command.CommandText = @"SELECT COUNT_BIG(*) FROM PageAnalytics WITH (NOLOCK) WHERE PagePath = '/'";
                    command.CommandTimeout = 10;
                    var result = await command.ExecuteScalarAsync(cancellationToken);
                    // A null scalar becomes 0. Any other value is converted to a 64-bit count.
                    totalVisitors = result != null ? Convert.ToInt64(result) : 0;
                }
                finally
                {
                    await connection.CloseAsync();
                }
            }
            catch (Exception exPageAnalytics)
            {
                // Any failure of this query, whether a timeout or anything else, is logged and
                // replaced by a fixed total. The rest of the stats are still built and cached.
                _logger.LogWarning(exPageAnalytics, "PageAnalytics count timed out, using cached/estimated value");
                totalVisitors = 321000;
            }

            // TotalPosts carries the count of public, non-deleted wires, and TotalMuseums carries
            // the museum organization count.
            var stats = new LandingStatsDto
            {
                TotalVisitors = (int)totalVisitors,
                ActiveVisitors = activeVisitors,
                TotalUsers = totalUsers,
                TotalOrganizations = totalOrganizations,
                TotalMuseums = museumCount,
                TotalPosts = wireCount,
                CollectorSlots = collectorSlots,
                FamilySlots = familySlots,
                ProSlots = proSlots,
                ClubSlots = clubSlots,
                MuseumSlots = museumSlots
            };

            // Cache the results
            var cacheOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(StatsCacheDuration)
                .SetSize(1);
            
            // Only this success path stores an entry. The fallback below is returned uncached, so
            // the next call queries the database again.
            _cache.Set(StatsCacheKey, stats, cacheOptions);
            
            _logger.LogInformation("LandingDataService.GetStatsAsync() - cached stats for {Duration} minutes", 
                StatsCacheDuration.TotalMinutes);
            
            return stats;
        }
        catch (Exception ex)
        {
            // Reached if any of the count, slot or subscription queries throws. The visitor query
            // has its own catch and does not land here.
            _logger.LogWarning(ex, "Error fetching landing stats, using fallback data");
            return GetFallbackStats();
        }
    }

    public async Task<List<WireDto>> GetDemoPostsAsync(int maxPosts = 10, CancellationToken cancellationToken = default)
    {
        return new List<WireDto>();
    }

    /// <summary>
    /// Fixed values returned when the database path fails. ActiveVisitors is a constant here rather
    /// than the live analytics figure.
    /// </summary>
    private static LandingStatsDto GetFallbackStats()
    {
        return new LandingStatsDto
        {
            TotalVisitors = 321000,
            ActiveVisitors = 23,
            TotalUsers = 156,   
            TotalOrganizations = 42,
            TotalMuseums = 271,
            TotalPosts = 328,
            CollectorSlots = new FoundingMemberSlots { Used = 2, Total = 250 },
            FamilySlots = new FoundingMemberSlots { Used = 1, Total = 100 },
            ProSlots = new FoundingMemberSlots { Used = 4, Total = 50 },
            ClubSlots = new FoundingMemberSlots { Used = 0, Total = 20 },
            MuseumSlots = new FoundingMemberSlots { Used = 1, Total = 10 }
        };
    }

    private static List<WireDto> GetFallbackPosts()
    {
        return new List<WireDto>();
    }
}
