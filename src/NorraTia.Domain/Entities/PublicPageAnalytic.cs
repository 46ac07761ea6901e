using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Analytics data for public pages to track visits and engagement
/// </summary>
public class PublicPageAnalytic : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    // Time Period
    public DateTime Date { get; set; }
    public AnalyticMetricType MetricType { get; set; }

    // Traffic Metrics
    public int PageViews { get; set; }
    public int UniqueVisitors { get; set; }
    public int AverageTimeOnPage { get; set; } // in seconds
    public decimal BounceRate { get; set; } // percentage

    // Engagement Metrics
    public int NewFollowers { get; set; }
    public int ShareCount { get; set; }
    public int CommentCount { get; set; }
    public int PhotoViews { get; set; }

    // Referrer Data
    public string? ReferrerData { get; set; } // JSON data of traffic sources
    public string? TopReferrers => ReferrerData;

    // Geographic Data
    public string? GeographicData { get; set; } // JSON data of visitor locations

    // Device Data
    public string? DeviceData { get; set; } // JSON data of device/browser info

    public static PublicPageAnalytic CreateDailyAnalytic(Guid publicRailroadPageId, DateTime date)
    {
        return new PublicPageAnalytic
        {
            PublicRailroadPageId = publicRailroadPageId,
            Date = date.Date,
            MetricType = AnalyticMetricType.Daily,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// PageViews is incremented first, so the average below already counts this view.
    /// </summary>
    public void RecordPageView(bool isUniqueVisitor = false, int timeOnPage = 0)
    {
        PageViews++;
        
        if (isUniqueVisitor)
            UniqueVisitors++;

        // Views with no time recorded still add to PageViews but do not add to the average. This
        // pulls the average down for later views that do report a time.
        if (timeOnPage > 0)
        {
            // Update average time on page
            if (PageViews > 1)
                AverageTimeOnPage = ((AverageTimeOnPage * (PageViews - 1)) + timeOnPage) / PageViews;
            else
                AverageTimeOnPage = timeOnPage;
        }

        UpdatedAt = DateTime.UtcNow;
    }
}
