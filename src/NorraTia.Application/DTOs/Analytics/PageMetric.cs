/*
 * Gives per-path page statistics: a view count and the average time on that page.
 */
namespace NorraTia.Application.DTOs.Analytics;

public class PageMetric
{
    public string Path { get; set; } = string.Empty;
    public int Views { get; set; }
    public TimeSpan AvgTimeOnPage { get; set; }
}
