/*
 * Aggregates visitor figures for the range from StartDate to EndDate, with session records, top
 * pages as PageMetric rows, and string-keyed counts for traffic sources and geography.
 */
namespace NorraTia.Application.DTOs.Analytics;

public class VisitorAnalytics
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int TotalVisitors { get; set; }
    public int UniqueVisitors { get; set; }
    public int PageViews { get; set; }
    public TimeSpan AverageSessionDuration { get; set; }
    public decimal BounceRate { get; set; }
    public decimal ConversionRate { get; set; }
    /// <summary>
    /// All four collections start empty rather than null, so a report with no data can still be
    /// enumerated.
    /// </summary>
    public List<VisitorSession> Sessions { get; set; } = new();
    public List<PageMetric> TopPages { get; set; } = new();
    public Dictionary<string, int> TrafficSources { get; set; } = new();
    public Dictionary<string, int> GeographicDistribution { get; set; } = new();
}
