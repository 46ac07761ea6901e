using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace NorraTia.Infrastructure.Services;

public class PageAnalyticsService : CircuitHandler, IPageAnalyticsService
{
    // In-memory stats storage
    // Page-view counters are shared across all requests to the app.
    // Visitor heartbeats and open circuits are static as well, so they are shared
    // across every Blazor Server circuit and DI scope.
    private static readonly ConcurrentDictionary<string, PageViewStats> _pageStats = new();
    private static long _totalPageViews = 0;
    private static long _uniqueVisitors = 0;
    private static readonly ConcurrentDictionary<string, byte> _allVisitorFingerprints = new(); // de-dupe fingerprints
    private static readonly ConcurrentDictionary<string, byte> _circuits = new();
    private static readonly ConcurrentDictionary<string, DateTime> _recentVisitors = new();
    private static readonly TimeSpan _activeWindow = TimeSpan.FromMinutes(5);

    // Caching for expensive DB queries (reduces latency for repeated calls within TTL)
    private static long _cachedCumulativeVisitors = 0;
    private static DateTime _cachedCumulativeVisitorsExpiry = DateTime.MinValue;
    private static readonly TimeSpan _cumulativeCacheTtl = TimeSpan.FromHours(1);

    // Guard against concurrent refreshes stampeding the database (single-flight without blocking readers)
    private static readonly SemaphoreSlim _cumulativeCacheLock = new(1, 1);

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<PageAnalyticsService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;

    private const int PruneModulo = 100;

    public PageAnalyticsService(
        IHttpContextAccessor httpContextAccessor,
        ILogger<PageAnalyticsService> logger,
        IServiceScopeFactory scopeFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Get top pages by view count
    /// </summary>
    public async Task<List<PageViewCount>> GetTopPagesAsync(int limit = 10, DateTime? since = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();
        var query = db.PageAnalytics
            .IgnoreQueryFilters()
            .AsQueryable();

        if (since.HasValue)
            query = query.Where(p => p.CreatedAt >= since.Value);

        return await query
            .GroupBy(p => p.PagePath)
            .Select(g => new PageViewCount
            {
                Path = g.Key,
                Views = g.LongCount()
            })
            .OrderByDescending(x => x.Views)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Get daily page view counts for the last N days (for sparklines)
    /// </summary>
    public async Task<List<DailyViews>> GetDailyViewsAsync(string pagePath, DateTime since, int days)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();

        var until = since.Date.AddDays(days);
        var query = db.PageAnalytics
            .IgnoreQueryFilters()
            .Where(p => p.CreatedAt >= since.Date && p.CreatedAt < until);

        if (!string.IsNullOrEmpty(pagePath))
            query = query.Where(p => p.PagePath == pagePath);

        var rawData = await query
            .GroupBy(p => p.CreatedAt.Date)
            .Select(g => new DailyViews { Date = g.Key, Views = g.LongCount() })
            .ToListAsync();

        // Zero-fill missing days and return in chronological order
        var dailyLookup = rawData.ToDictionary(x => x.Date, x => x.Views);
        var result = new List<DailyViews>(days);
        for (int i = 0; i < days; i++)
        {
            var date = since.Date.AddDays(i);
            result.Add(new DailyViews
            {
                Date = date,
                Views = dailyLookup.TryGetValue(date, out var count) ? count : 0
            });
        }

        return result;
    }

    /// <summary>
    /// Track a page view
    /// </summary>
    public async Task<PageViewInfo> TrackPageViewAsync(string pagePath, string? referrer = null)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
        {
            _logger.LogWarning("No HttpContext available for analytics");
            return new PageViewInfo { Success = false };
        }

        var viewInfo = new PageViewInfo
        {
            PagePath = pagePath,
            Timestamp = DateTime.UtcNow,
            SessionId = GetOrCreateAnalyticsSessionId(httpContext),
            IpAddress = GetClientIpAddress(httpContext),
            UserAgent = httpContext.Request.Headers["User-Agent"].ToString(),
            Referrer = referrer ?? httpContext.Request.Headers["Referer"].ToString(),

            // UTM parameters
            UtmSource = httpContext.Request.Query["utm_source"].ToString(),
            UtmMedium = httpContext.Request.Query["utm_medium"].ToString(),
            UtmCampaign = httpContext.Request.Query["utm_campaign"].ToString(),
            UtmContent = httpContext.Request.Query["utm_content"].ToString(),

            // Facebook specific
            FbClickId = httpContext.Request.Query["fbclid"].ToString(),

            // Device info
            DeviceInfo = ParseDeviceInfo(httpContext.Request.Headers["User-Agent"].ToString()),

            AcceptLanguage = httpContext.Request.Headers["Accept-Language"].ToString(),
            Success = true
        };

        // Update lightweight in-memory stats
        Interlocked.Increment(ref _totalPageViews);

        // Track unique visitors using a simple de-dup set (IP + User-Agent fingerprint)
        var fingerprint = $"{viewInfo.IpAddress}_{viewInfo.UserAgent?.GetHashCode()}";
        if (_allVisitorFingerprints.TryAdd(fingerprint, 1))
        {
            Interlocked.Increment(ref _uniqueVisitors);
        }
        _recentVisitors[fingerprint] = DateTime.UtcNow;

        // Bound heap usage for long-running processes so a bot storm (many unique IP+UA
        // fingerprints) can't unboundedly grow the recent-visitor collection between restarts.
        OpportunisticPruneRecentVisitors();

        // Update page stats (global counters) in a thread-safe manner
        _pageStats.AddOrUpdate(pagePath,
            new PageViewStats { Path = pagePath, Views = 1, LastViewed = DateTime.UtcNow },
            (key, stats) =>
            {
                stats.Views++;
                stats.LastViewed = DateTime.UtcNow;
                return stats;
            });

        // Store in database
        try
        {
            // Safety: truncate values longer than DB column limits to avoid exceptions
            var safeIp = viewInfo.IpAddress;
            if (!string.IsNullOrEmpty(safeIp) && safeIp.Length > 45)
                safeIp = safeIp.Substring(0, 45);

            var safeUserAgent = viewInfo.UserAgent;
            if (!string.IsNullOrEmpty(safeUserAgent) && safeUserAgent.Length > 256)
                safeUserAgent = safeUserAgent.Substring(0, 256);

            var analyticsEntry = new NorraTia.Domain.Entities.PageAnalytics
            {
                PagePath = viewInfo.PagePath,
                SessionId = viewInfo.SessionId,
                IpAddress = safeIp,
                UserAgent = safeUserAgent,
                Referrer = viewInfo.Referrer,
                UtmSource = viewInfo.UtmSource,
                UtmMedium = viewInfo.UtmMedium,
                UtmCampaign = viewInfo.UtmCampaign,
                UtmContent = viewInfo.UtmContent,
                FbClickId = viewInfo.FbClickId,
                DeviceType = viewInfo.DeviceInfo?.Type,
                Browser = viewInfo.DeviceInfo?.Browser,
                OperatingSystem = viewInfo.DeviceInfo?.OS,
                Country = await GetCountryFromIp(viewInfo.IpAddress),
                CreatedAt = viewInfo.Timestamp
            };

            // Use a dedicated scope for database operations
            using (var scope = _scopeFactory.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();
                db.PageAnalytics.Add(analyticsEntry);
                await db.SaveChangesAsync();
                _logger.LogInformation("Tracked page view: {Path} from {IP} via {Campaign}",
                    pagePath, viewInfo.IpAddress, viewInfo.UtmCampaign ?? "direct");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save analytics to database");
        }

        return viewInfo;
    }

    /// <summary>
    /// Get analytics summary for dashboard.
    /// ActiveUsers counts the distinct visitors whose heartbeat landed within the
    /// active window; when there are none, the number of open Blazor Server
    /// circuits is used as a fallback.
    /// </summary>
    public AnalyticsSnapshot GetCurrentStats()
    {
        var now = DateTime.UtcNow;
        var recent = _recentVisitors.Values.Count(ts => ts >= now - _activeWindow);
        var active = recent > 0 ? recent : _circuits.Count;

        return new AnalyticsSnapshot
        {
            TotalPageViews = _totalPageViews,
            UniqueVisitors = _uniqueVisitors,
            ActiveUsers = active,
            TopPages = _pageStats.Values
                .OrderByDescending(p => p.Views)
                .Take(10)
                .ToList(),
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns the number of distinct visitors whose heartbeat landed within
    /// the active window. Used for a "{N} online now" style indicator.
    /// </summary>
    public int GetRecentActiveVisitors()
    {
        var cutoff = DateTime.UtcNow - _activeWindow;
        return _recentVisitors.Values.Count(v => v >= cutoff);
    }

    /// <summary>
    /// Get TRUE unique visitors across ALL time by querying the database.
    /// Counts distinct combinations of IpAddress + UserAgent.
    /// </summary>
    public async Task<long> GetCumulativeUniqueVisitorsAsync()
    {
        // Return cached value if still valid
        if (DateTime.UtcNow < _cachedCumulativeVisitorsExpiry && _cachedCumulativeVisitors > 0)
        {
            return _cachedCumulativeVisitors;
        }

        // Single-flight guard: if another request is already refreshing the cache,
        // return the last known value instead of stampeding the database with the
        // same expensive query.
        if (!await _cumulativeCacheLock.WaitAsync(TimeSpan.Zero))
        {
            return _cachedCumulativeVisitors > 0 ? _cachedCumulativeVisitors : _uniqueVisitors;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();

            var connection = db.Database.GetDbConnection();
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT_BIG(*) FROM (SELECT DISTINCT IpAddress, UserAgent FROM PageAnalytics WITH (NOLOCK)) AS t";
            command.CommandTimeout = 5;

            var result = await command.ExecuteScalarAsync();
            var count = result != null ? Convert.ToInt64(result) : 0;

            // Cache for 1 hour
            _cachedCumulativeVisitors = count;
            _cachedCumulativeVisitorsExpiry = DateTime.UtcNow.Add(_cumulativeCacheTtl);

            return count;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cumulative unique visitors query timed out, using fallback");
            return _cachedCumulativeVisitors > 0 ? _cachedCumulativeVisitors : _uniqueVisitors;
        }
        finally
        {
            _cumulativeCacheLock.Release();
        }
    }

    /// <summary>
    /// Get unique visitors for a specific page by querying the database
    /// with DISTINCT IpAddress + UserAgent to count true unique visitors.
    /// </summary>
    public async Task<long> GetCumulativeUniqueVisitorsByPathAsync(string pagePath)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();

            // Direct ADO.NET command with NOLOCK + timeout to avoid contention stalls.
            // Use a subquery with DISTINCT instead of COUNT(DISTINCT ...) to reduce
            // SQL Server grouping work and avoid memory/worktable pressure.
            var connection = db.Database.GetDbConnection();
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT_BIG(*) FROM (SELECT DISTINCT IpAddress, UserAgent FROM PageAnalytics WITH (NOLOCK) WHERE PagePath = @path) AS t";
            command.CommandTimeout = 5;

            var param = command.CreateParameter();
            param.ParameterName = "@path";
            param.Value = pagePath;
            command.Parameters.Add(param);

            var result = await command.ExecuteScalarAsync();
            return result != null ? Convert.ToInt64(result) : 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cumulative unique visitors by path query timed out: {Path}", pagePath);
            return 0;
        }
    }

    /// <summary>
    /// Get total page view count for a specific path from the database.
    /// Uses NOLOCK to avoid blocking and adds a 5-second timeout.
    /// </summary>
    public async Task<long> GetCumulativePageViewsByPathAsync(string pagePath)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();

            var connection = db.Database.GetDbConnection();
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT_BIG(*) FROM PageAnalytics WITH (NOLOCK) WHERE PagePath = @path";
            command.CommandTimeout = 5;

            var param = command.CreateParameter();
            param.ParameterName = "@path";
            param.Value = pagePath;
            command.Parameters.Add(param);

            var result = await command.ExecuteScalarAsync();
            return result != null ? Convert.ToInt64(result) : 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cumulative page views by path query timed out: {Path}", pagePath);
            return 0;
        }
    }

    /// <summary>
    /// Get performance metrics for a specific campaign
    /// </summary>
    public async Task<CampaignPerformance> GetCampaignPerformanceAsync(string campaign)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();
        var sources = await db.PageAnalytics
            .IgnoreQueryFilters()
            .Where(p => p.UtmCampaign == campaign)
            .GroupBy(p => new { p.UtmSource, p.UtmMedium })
            .Select(g => new CampaignSourceStats
            {
                Source = g.Key.UtmSource ?? "unknown",
                Medium = g.Key.UtmMedium ?? "unknown",
                Views = g.Count(),
                UniqueVisitors = g.Select(p => p.IpAddress).Distinct().Count(),
                LastView = g.Max(p => p.CreatedAt)
            })
            .ToListAsync();

        return new CampaignPerformance
        {
            CampaignName = campaign,
            TotalViews = sources.Sum(s => s.Views),
            UniqueVisitors = await db.PageAnalytics
                .IgnoreQueryFilters()
                .Where(p => p.UtmCampaign == campaign)
                .Select(p => p.IpAddress)
                .Distinct()
                .CountAsync(),
            Sources = sources,
            StartDate = await db.PageAnalytics
                .IgnoreQueryFilters()
                .Where(p => p.UtmCampaign == campaign)
                .MinAsync(p => (DateTime?)p.CreatedAt) ?? DateTime.UtcNow,
            ConversionRate = await CalculateConversionRate(campaign)
        };
    }

    // Circuit handlers (for Blazor Server SignalR circuits)
    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        _logger.LogInformation("New circuit opened: {CircuitId}", circuit.Id);
        _circuits.TryAdd(circuit.Id, 1);
        return base.OnCircuitOpenedAsync(circuit, cancellationToken);
    }

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Circuit closed: {CircuitId}", circuit.Id);
        _circuits.TryRemove(circuit.Id, out var _);
        return base.OnCircuitClosedAsync(circuit, cancellationToken);
    }

    /// <summary>
    /// Get device breakdown percentages (from all page analytics data in the database)
    /// </summary>
    public async Task<List<DeviceBreakdown>> GetDeviceBreakdownAsync(DateTime? since = null)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();
            var query = db.PageAnalytics
                .IgnoreQueryFilters()
                .AsQueryable();

            if (since.HasValue)
                query = query.Where(p => p.CreatedAt >= since.Value);

            var deviceStats = await query
                .Where(p => p.DeviceType != null)
                .GroupBy(p => p.DeviceType!)
                .Select(g => new DeviceBreakdown
                {
                    DeviceType = g.Key,
                    Count = g.LongCount()
                })
                .OrderByDescending(x => x.Count)
                .ToListAsync();

            return deviceStats.Count > 0 ? deviceStats : new List<DeviceBreakdown>
            {
                new() { DeviceType = "No data", Count = 0 }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get device breakdown");
            return new List<DeviceBreakdown>();
        }
    }

    /// <summary>
    /// Get browser breakdown percentages (from all page analytics data in the database)
    /// </summary>
    public async Task<List<BrowserBreakdown>> GetBrowserBreakdownAsync(DateTime? since = null)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.TenantDbContext>();
            var query = db.PageAnalytics
                .IgnoreQueryFilters()
                .AsQueryable();

            if (since.HasValue)
                query = query.Where(p => p.CreatedAt >= since.Value);

            var browserStats = await query
                .Where(p => p.Browser != null)
                .GroupBy(p => p.Browser!)
                .Select(g => new BrowserBreakdown
                {
                    Browser = g.Key,
                    Count = g.LongCount()
                })
                .OrderByDescending(x => x.Count)
                .ToListAsync();

            return browserStats.Count > 0 ? browserStats : new List<BrowserBreakdown>
            {
                new() { Browser = "No data", Count = 0 }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get browser breakdown");
            return new List<BrowserBreakdown>();
        }
    }

    // Helper methods
    /// <summary>
    /// Bounds the heap usage of <see cref="_recentVisitors"/> in long-running
    /// processes. The dictionary is keyed <c>"{ip}_{userAgent.GetHashCode()}"</c>
    /// per visitor and would otherwise grow unboundedly between deploys under a
    /// bot storm. Since reads already filter by the freshness window, dropping
    /// stale entries is observationally a no-op: <see cref="GetRecentActiveVisitors"/>
    /// and <see cref="GetCurrentStats"/> count the same population either way.
    /// A prune runs on a tracked page view whenever the dictionary size is a
    /// multiple of <see cref="PruneModulo"/>, so the per-request cost is a single Int32 modulo.
    /// </summary>
    private void OpportunisticPruneRecentVisitors()
    {
        var total = _recentVisitors.Count;
        if (total == 0 || total % PruneModulo != 0)
            return;

        try
        {
            var cutoff = DateTime.UtcNow - _activeWindow;
            foreach (var kvp in _recentVisitors)
            {
                if (kvp.Value < cutoff)
                    _recentVisitors.TryRemove(kvp.Key, out var _);
            }
        }
        catch (Exception ex)
        {
            // Best-effort housekeeping; never break the analytics path.
            _logger.LogDebug(ex, "Prune of recent visitor heartbeats failed (non-fatal)");
        }
    }

    private string? GetClientIpAddress(HttpContext context)
    {
        try
        {
            // Check various headers for real IP
            var forwardedFor = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrEmpty(forwardedFor))
            {
                var ips = forwardedFor.Split(',');
                return ips[0].Trim();
            }

            var realIp = context.Request.Headers["X-Real-IP"].FirstOrDefault();
            if (!string.IsNullOrEmpty(realIp))
            {
                return realIp;
            }

            // Fallback to connection IP
            return context.Connection.RemoteIpAddress?.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get client IP");
            return null;
        }
    }

    private DeviceInfo ParseDeviceInfo(string userAgent)
    {
        if (string.IsNullOrEmpty(userAgent))
            return new DeviceInfo { Type = "Unknown" };

        var device = new DeviceInfo();

        // Simple user agent parsing without external dependency
        if (userAgent.Contains("Tablet") || userAgent.Contains("iPad"))
            device.Type = "Tablet";
        else if (userAgent.Contains("Mobile") || userAgent.Contains("Android") || userAgent.Contains("iPhone"))
            device.Type = "Mobile";
        else
            device.Type = "Desktop";

        // Browser detection
        if (userAgent.Contains("Edge"))
            device.Browser = "Edge";
        else if (userAgent.Contains("Chrome"))
            device.Browser = "Chrome";
        else if (userAgent.Contains("Safari") && !userAgent.Contains("Chrome"))
            device.Browser = "Safari";
        else if (userAgent.Contains("Firefox"))
            device.Browser = "Firefox";
        else
            device.Browser = "Other";

        // OS detection
        if (userAgent.Contains("Windows"))
            device.OS = "Windows";
        else if (userAgent.Contains("Android"))
            device.OS = "Android";
        else if (userAgent.Contains("iOS") || userAgent.Contains("iPhone") || userAgent.Contains("iPad"))
            device.OS = "iOS";
        else if (userAgent.Contains("Mac"))
            device.OS = "macOS";
        else if (userAgent.Contains("Linux"))
            device.OS = "Linux";
        else
            device.OS = "Other";

        return device;
    }

    private async Task<string?> GetCountryFromIp(string? ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
            return null;

        try
        {
            _logger.LogDebug("GeoIP lookup not yet configured. Install MaxMind.GeoIP2 package and download GeoLite2-Country.mmdb");
            return await Task.FromResult<string?>(null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to lookup country for IP {IpAddress}", ipAddress);
            return null;
        }
    }

    private Task<decimal> CalculateConversionRate(string campaign)
    {
        return Task.FromResult(0m);
    }

    private string GetOrCreateAnalyticsSessionId(HttpContext httpContext)
    {
        try
        {
            if (httpContext.Request.Cookies.TryGetValue("rsp_analytics_sid", out var existing) &&
                !string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }

            var sid = Guid.NewGuid().ToString("N");
            var options = new CookieOptions
            {
                Expires = DateTimeOffset.UtcNow.AddDays(7),
                HttpOnly = false,
                Secure = httpContext.Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                Path = "/"
            };
            httpContext.Response.Cookies.Append("rsp_analytics_sid", sid, options);
            return sid;
        }
        catch
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
