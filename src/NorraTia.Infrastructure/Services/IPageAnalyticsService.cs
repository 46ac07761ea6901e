/*
 * Contract for recording page views and reading visitor statistics. GetCurrentStats and
 * GetRecentActiveVisitors are synchronous, the rest are awaited; top pages and device or browser
 * breakdowns take an optional since bound, and GetDailyViewsAsync needs a start and a day count.
 */
namespace NorraTia.Infrastructure.Services;

public interface IPageAnalyticsService
{
    Task<PageViewInfo> TrackPageViewAsync(string pagePath, string? referrer = null);
    AnalyticsSnapshot GetCurrentStats();
    Task<CampaignPerformance> GetCampaignPerformanceAsync(string campaign);
    Task<long> GetCumulativeUniqueVisitorsAsync();
    Task<long> GetCumulativeUniqueVisitorsByPathAsync(string pagePath);
    Task<long> GetCumulativePageViewsByPathAsync(string pagePath);
    Task<List<PageViewCount>> GetTopPagesAsync(int limit = 10, DateTime? since = null);
    Task<List<DailyViews>> GetDailyViewsAsync(string pagePath, DateTime since, int days);
    int GetRecentActiveVisitors();
    Task<List<DeviceBreakdown>> GetDeviceBreakdownAsync(DateTime? since = null);
    Task<List<BrowserBreakdown>> GetBrowserBreakdownAsync(DateTime? since = null);
}
