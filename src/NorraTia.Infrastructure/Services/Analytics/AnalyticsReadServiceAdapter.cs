/*
 * Returns a read-only public traffic snapshot by copying current totals and the recent
 * active-visitor count from the page analytics service.
 */
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Infrastructure.Services.Analytics;

/// <summary>
/// Infrastructure adapter giving Application/Blazor code read-only access
/// to page analytics without depending on Infrastructure directly.
/// </summary>
public class AnalyticsReadServiceAdapter : IAnalyticsReadService
{
    private readonly IPageAnalyticsService _pageAnalytics;

    public AnalyticsReadServiceAdapter(IPageAnalyticsService pageAnalytics)
    {
        _pageAnalytics = pageAnalytics;
    }

    public Task<PublicTrafficSnapshotDto> GetPublicSnapshotAsync()
    {
        // Both reads are synchronous and separate, so the result is wrapped in a completed Task
        // and the two values may come from slightly different moments.
        var stats = _pageAnalytics.GetCurrentStats();
        var activeVisitors = _pageAnalytics.GetRecentActiveVisitors();

        return Task.FromResult(new PublicTrafficSnapshotDto
        {
            TotalViews = stats.TotalPageViews,
            ActiveVisitors = activeVisitors,
            Timestamp = stats.Timestamp
        });
    }
}
