/*
 * One chart data point pairing a date with its page-view count.
 */
namespace NorraTia.Application.DTOs.Analytics;

public class DailyPageViews
{
    public DateTime Date { get; set; }
    public int ViewCount { get; set; }
}
