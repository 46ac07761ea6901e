namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A posting slot (day and hour) ranked by its recorded engagement.
/// </summary>
public class BestTimeRecommendation
{
    public DayOfWeek DayOfWeek { get; set; }
    public int HourOfDay { get; set; }
    public decimal EngagementScore { get; set; }
    public int PostCount { get; set; }
    public decimal AvgEngagementRate { get; set; }
}
