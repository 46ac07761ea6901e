namespace NorraTia.Infrastructure.Services;

// The results IPageAnalyticsService returns (PageAnalyticsService fills them).

/// <summary>One tracked page view, with what the request told about its visitor.</summary>
public class PageViewInfo
{
    public bool Success { get; set; }
    public string PagePath { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string? SessionId { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? Referrer { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
    public string? UtmContent { get; set; }
    public string? FbClickId { get; set; }
    public DeviceInfo? DeviceInfo { get; set; }
    public string? AcceptLanguage { get; set; }
}

/// <summary>Device class, browser and operating system read from a user agent.</summary>
public class DeviceInfo
{
    public string? Type { get; set; }
    public string? Browser { get; set; }
    public string? OS { get; set; }
}

/// <summary>In-memory view count of one page.</summary>
public class PageViewStats
{
    public string Path { get; set; } = string.Empty;
    public long Views { get; set; }
    public DateTime LastViewed { get; set; }
}

/// <summary>The in-memory counters at one moment.</summary>
public class AnalyticsSnapshot
{
    public long TotalPageViews { get; set; }
    public long UniqueVisitors { get; set; }
    public int ActiveUsers { get; set; }
    public List<PageViewStats> TopPages { get; set; } = new();
    public DateTime Timestamp { get; set; }
}

/// <summary>Views of one UTM campaign, by source and medium.</summary>
public class CampaignPerformance
{
    public string CampaignName { get; set; } = string.Empty;
    public int TotalViews { get; set; }
    public int UniqueVisitors { get; set; }
    public List<CampaignSourceStats> Sources { get; set; } = new();
    public DateTime StartDate { get; set; }
    public decimal ConversionRate { get; set; }
}

/// <summary>One source/medium pair of a campaign.</summary>
public class CampaignSourceStats
{
    public string Source { get; set; } = string.Empty;
    public string Medium { get; set; } = string.Empty;
    public int Views { get; set; }
    public int UniqueVisitors { get; set; }
    public DateTime LastView { get; set; }
}

/// <summary>Stored view count of one page.</summary>
public class PageViewCount
{
    public string Path { get; set; } = string.Empty;
    public long Views { get; set; }
}

/// <summary>Stored view count of one day.</summary>
public class DailyViews
{
    public DateTime Date { get; set; }
    public long Views { get; set; }
}

/// <summary>Stored view count of one device class.</summary>
public class DeviceBreakdown
{
    public string DeviceType { get; set; } = string.Empty;
    public long Count { get; set; }
}

/// <summary>Stored view count of one browser.</summary>
public class BrowserBreakdown
{
    public string Browser { get; set; } = string.Empty;
    public long Count { get; set; }
}
